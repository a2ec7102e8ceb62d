// Stand-in for the sign-in services: Google client login (YouTube), Facebook's access token,
// MegaVideo's login; accounts from catalog/search/accounts.txt (part of the stand-in web
// server in stubs/WebServer).
using System.Collections.Generic;

namespace WebServer
{
    /// <summary>
    /// Checks a posted user name and password against the service's accounts and answers the
    /// service's token, or refuses.
    /// </summary>
    public class SignInHandler : IStandInHandler
    {
        /// <summary>
        /// host + path: service, user field, password field, answer ({0} = token).
        /// </summary>
        private static readonly Dictionary<string, string[]> services = new Dictionary<string, string[]>
        {
            { "www.google.com/accounts/ClientLogin", new[] { "youtube", "Email", "Passwd", "SID=stand-in\nLSID=stand-in\nAuth={0}\n" } },
            { "graph.facebook.com/oauth/access_token", new[] { "facebook", "username", "password", "access_token={0}&expires=3600" } },
            { "www.megavideo.com/", new[] { "megavideo", "username", "password", "user={0}\n" } }
        };

        public bool Handle(StandInRequest request, StandInResponse response)
        {
            string[] service;
            if (request.Method != "POST" || !services.TryGetValue(request.Host + request.Path, out service))
            {
                return false;
            }
            string user = SearchCatalog.FormValue(request, service[1]);
            string password = SearchCatalog.FormValue(request, service[2]);
            if (SearchCatalog.FindUser(request.CatalogFolder, service[0], (name, secret) => name == user && secret == password) == null)
            {
                response.StatusCode = 403;
                response.SetText("Error=BadAuthentication\n");
            }
            else
            {
                response.SetText(string.Format(service[3], SearchCatalog.Token(service[0], user, password)));
            }
            return true;
        }
    }
}
