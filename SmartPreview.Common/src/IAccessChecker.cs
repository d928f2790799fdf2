/*
 * Contract for validating an access token, testing admin rights and checking user access for
 * document paths.
 */
using System.Collections.Generic;

namespace SmartPreview.Common
{
    public interface IAccessChecker
    {
        bool IsTokenValid(string accessToken);

        bool IsAdmin(string accessToken);

        IEnumerable<string> CheckUserAccess(string[] documentpath);
    }
}
