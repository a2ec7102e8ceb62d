// Stand-in for the video sites' search services and the sign-in services (YouTube/Google,
// Facebook, MegaVideo): reads their catalog, catalog/search/videos.xml and accounts.txt
// (part of the stand-in web server in stubs/WebServer).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WebServer
{
    /// <summary>
    /// The search catalog and the accounts of the sign-in services.
    /// </summary>
    public static class SearchCatalog
    {
        /// <summary>
        /// catalog/search/videos.xml.
        /// </summary>
        public static XElement LoadVideos(string catalogFolder)
        {
            return XElement.Load(Path.Combine(catalogFolder, "search", "videos.xml"));
        }

        /// <summary>
        /// The token a service hands out to a user: derived from the account, so it stays valid
        /// while the account is in accounts.txt.
        /// </summary>
        public static string Token(string service, string user, string password)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(service + ":" + user + ":" + password)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The first user of a service whose user name and password match, or null.
        /// </summary>
        public static string FindUser(string catalogFolder, string service, Func<string, string, bool> matches)
        {
            return File.ReadAllLines(Path.Combine(catalogFolder, "search", "accounts.txt"))
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(account => account.Length == 3 && account[0] == service && matches(account[1], account[2]))
                .Select(account => account[1]).FirstOrDefault();
        }

        /// <summary>
        /// The user a service's token was handed to, or null.
        /// </summary>
        public static string FindUser(string catalogFolder, string service, string token)
        {
            return FindUser(catalogFolder, service, (user, password) => Token(service, user, password) == token);
        }

        /// <summary>
        /// A value of a form body ("a=1&amp;b=2"), unescaped, or null.
        /// </summary>
        public static string FormValue(StandInRequest request, string name)
        {
            return new StandInRequest { Query = request.BodyText }.GetQueryValue(name) ?? request.GetQueryValue(name);
        }
    }
}
