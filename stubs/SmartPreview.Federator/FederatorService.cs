// Stand-in for the Federator search service's access check (an outside search server, not rebuilt):
// with no Federator reachable it grants nothing.
using System.Collections.Generic;
using SmartPreview.Common;

namespace SmartPreview.Federator
{
    public class FederatorService : IAccessChecker
    {
        public FederatorService(string contextToken, string sourceName, string sourceLevel) { }

        public bool IsTokenValid(string accessToken) { return false; }

        public bool IsAdmin(string accessToken) { return false; }

        public IEnumerable<string> CheckUserAccess(string[] documentpath) { return new List<string>(); }
    }
}
