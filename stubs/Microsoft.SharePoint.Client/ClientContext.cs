// Stand-in for Microsoft.SharePoint.Client (CSOM): a client context, its web/site/user objects and queued loads.
// There is no SharePoint server here: ExecuteQuery refuses, so callers take their no-access path.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly List<object> _pending = new List<object>();

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            Web = new Web { Context = this };
            Site = new Site(this);
        }

        public string Url { get; }
        public Web Web { get; }
        public Site Site { get; }
        public string AccessToken { get; set; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
            _pending.Add(clientObject);
        }

        public void ExecuteQuery()
        {
            _pending.Clear();
            throw new InvalidOperationException("No SharePoint server is reachable from " + Url);
        }

        public void Dispose() { }
    }

    public class Web
    {
        public ClientContext Context { get; internal set; }
        public User CurrentUser { get; set; }
        public string Url { get; set; }
        public ListCollection Lists { get; } = new ListCollection();
    }

    public class Site
    {
        internal Site(ClientContext context) { RootWeb = new Web { Context = context }; }

        public Web RootWeb { get; }

        /// <summary>A site catalog by its list template type (116: the master page gallery).</summary>
        public List GetCatalog(int typeCatalog) { return new List(); }
    }

    public class User
    {
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
    }

    public class ClientResult<T>
    {
        public T Value { get; set; }
    }

    public static class ClientContextExtensions
    {
        /// <summary>Runs the queued queries; false when the server refused them.</summary>
        public static bool TryExecuteQuery(this ClientContext context)
        {
            try
            {
                context.ExecuteQuery();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
