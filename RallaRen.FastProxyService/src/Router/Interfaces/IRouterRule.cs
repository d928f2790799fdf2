using RallaRen.CewsFileFilter;
using RallaRen.FastProxyService;

namespace RallaRen.FastProxyService.Router.Interfaces
{
    /// <summary>
    /// Interface to define Action that could lead to routing file to different destination
    /// </summary>
    public interface IRouterRule
    {
        /// <summary>
        /// Returns whether the rule matched, which decides the routing of the file.
        /// </summary>
        bool Apply(FileItem file);
    }
}
