// Stand-in for Unity.Integration.Web, which no registry serves: keeps one Unity container in the
// application state, and a module (registered in web.config) that injects [Dependency] properties
// into each page and its controls before they load.
using System;
using System.Web;
using System.Web.UI;

namespace Unity.Integration.Web
{
    public static class HttpApplicationStateExtensions
    {
        private const string ContainerKey = "Unity.Integration.Web.Container";

        public static IUnityContainer GetContainer(this HttpApplicationState application)
        {
            application.Lock();
            try
            {
                var container = application[ContainerKey] as IUnityContainer;
                if (container == null)
                    application[ContainerKey] = container = new UnityContainer();
                return container;
            }
            finally
            {
                application.UnLock();
            }
        }
    }

    public class UnityHttpModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.PreRequestHandlerExecute += (sender, e) =>
            {
                var page = context.Context.Handler as Page;
                if (page == null)
                    return;
                var container = context.Application.GetContainer();
                container.BuildUp(page.GetType(), page);
                page.InitComplete += (s, a) => BuildUpChildren(container, page);
            };
        }

        private static void BuildUpChildren(IUnityContainer container, Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is UserControl)
                    container.BuildUp(control.GetType(), control);
                BuildUpChildren(container, control);
            }
        }

        public void Dispose()
        {
        }
    }
}
