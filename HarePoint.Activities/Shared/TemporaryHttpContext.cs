using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using Microsoft.SharePoint;

namespace HarePoint.Activities.Shared
{
    /// <summary>
    /// Makes HttpContext.Current a request to the web's URL by the given user, for services that
    /// read the current user from it; Dispose puts the previous context back.
    /// </summary>
    public class TemporaryHttpContext : IDisposable
    {
        private readonly HttpContext _previous;

        public TemporaryHttpContext(SPWeb web, string loginName)
        {
            _previous = HttpContext.Current;
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, web.Url, string.Empty), new HttpResponse(new StringWriter()))
            {
                User = new GenericPrincipal(new GenericIdentity(loginName), new string[0])
            };
        }

        public void Dispose()
        {
            HttpContext.Current = _previous;
        }
    }

    public static class StringExtension
    {
        /// <summary>
        /// A claims login such as "i:0#.w|contoso\ann" becomes "contoso\ann"; a plain login comes
        /// back as it is.
        /// </summary>
        public static string NormalizeLoginName(this string loginName)
        {
            int claimEnd = loginName.LastIndexOf('|');
            return claimEnd >= 0 ? loginName.Substring(claimEnd + 1) : loginName;
        }
    }
}

namespace HarePoint.SharePoint
{
    using System.Net;

    public static class SecurityUtils
    {
        /// <summary>"DOMAIN\user" gives the domain and the user apart.</summary>
        public static NetworkCredential GetNetworkCredential(string user, string password)
        {
            int slash = user.IndexOf('\\');
            return slash < 0
                ? new NetworkCredential(user, password)
                : new NetworkCredential(user.Substring(slash + 1), password, user.Substring(0, slash));
        }
    }
}
