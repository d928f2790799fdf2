using System.Web.Mvc;

namespace RallaRen.Longitude.WebAdmin.Mvc.Infrastructure
{
    /// <summary>
    /// Binds action parameters from a JSON request body (the pages post their data as JSON), handing
    /// on to MVC's own JSON value provider.
    /// </summary>
    public class JsonValueProviderFactory : ValueProviderFactory
    {
        private readonly System.Web.Mvc.JsonValueProviderFactory m_Inner = new System.Web.Mvc.JsonValueProviderFactory();

        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            return m_Inner.GetValueProvider(controllerContext);
        }
    }
}
