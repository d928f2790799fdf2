using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using InMemoryPage = RallaRen.DocumentConversion.InMemoryOutput.Page;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// WPF elements need an STA thread with a dispatcher: the action runs on a new one and the
    /// caller waits; an exception from the action is rethrown on the calling thread.
    /// </summary>
    public static class WPFUtils
    {
        /// <summary>
        /// Collect garbage after each action (WPF rendering leaves large objects behind).
        /// </summary>
        public static bool PerformGCCollect { get; set; }

        public static void RunActionInWpfContext(Action action)
        {
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (PerformGCCollect)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            if (error != null)
                error.Throw();
        }

        /// <summary>
        /// The page's own resources in the form the renderer reads, keyed by resource id. The
        /// in-memory and renderer resource types share names and values.
        /// </summary>
        public static ResourceMap GetResourceMap(InMemoryPage page)
        {
            var map = new ResourceMap();
            foreach (var resource in page.PageResources)
            {
                ResourceType type;
                if (Enum.TryParse(resource.Type.ToString(), out type) && !map.ContainsKey(resource.Id))
                    map[resource.Id] = Resource.Create(type, resource.Bytes);
            }
            return map;
        }
    }
}
