// Stand-in for the licence server (licensing.example/LicenseService): it refuses every key.
// Part of the stand-in web server in stubs/WebServer.
using System;
using System.IO;
using System.Security;

namespace WebServer
{
    /// <summary>
    /// Answers GET /LicenseService/Validate.aspx?key=...&amp;edition=... with a refusal whose reason
    /// is the catalog file licensing.example/LicenseService/refusal.txt. No key is ever accepted.
    /// </summary>
    public class LicensingService : IStandInHandler
    {
        public bool Handle(StandInRequest request, StandInResponse response)
        {
            if (request.Host != "licensing.example" || !string.Equals(request.Path, "/LicenseService/Validate.aspx", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.IsNullOrEmpty(request.GetQueryValue("key")))
            {
                response.StatusCode = 400;
                response.SetText("The key parameter is missing.");
                return true;
            }
            string reason = File.ReadAllText(Path.Combine(request.CatalogFolder, "licensing.example", "LicenseService", "refusal.txt")).Trim();
            response.SetText("<?xml version=\"1.0\" encoding=\"utf-8\"?><LicenseValidation><Valid>false</Valid><Reason>" + SecurityElement.Escape(reason) + "</Reason></LicenseValidation>", "text/xml");
            return true;
        }
    }
}
