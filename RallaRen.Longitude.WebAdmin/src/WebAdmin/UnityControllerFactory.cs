/*
 * Creates MVC controllers by resolving them from the given Unity container, so their constructor
 * dependencies come from its registrations; when no controller type was found, the null type goes
 * to the default factory, which raises its not-found error.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Unity;

namespace WebAdmin {
    /// <summary>
    /// Controller factory for unity
    /// </summary>
    public class UnityControllerFactory : DefaultControllerFactory {
        private readonly IUnityContainer m_Container;

        public UnityControllerFactory(IUnityContainer container) {
            m_Container = container;
        }

        protected override IController GetControllerInstance(RequestContext requestContext, System.Type controllerType) {
            return controllerType == null
                ? base.GetControllerInstance(requestContext, controllerType)
                : (IController)m_Container.Resolve(controllerType);
        }
    }
}
