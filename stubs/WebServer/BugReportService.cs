// Stand-in for the bug-report web service (SOAP 1.1 PostBugReport at
// licensing.example/LicenseService/ReportProcessor.asmx). Part of the stand-in web server in stubs/WebServer.
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace WebServer
{
    /// <summary>
    /// Answers the SOAP 1.1 call PostBugReport(string report) and stores each report's XML text as
    /// a file in <see cref="ReportsFolder"/>.
    /// </summary>
    public class BugReportService : IStandInHandler
    {
        private const string ServiceNamespace = "http://clipsaver.example/";
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Folder of the stored reports: the TELMELIN_BUGREPORTS_DIR variable, else
        /// TelmeLinBugReports in the temporary folder.
        /// </summary>
        public static string ReportsFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TELMELIN_BUGREPORTS_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "TelmeLinBugReports") : folder;
            }
        }

        public bool Handle(StandInRequest request, StandInResponse response)
        {
            if (request.Host != "licensing.example" || !string.Equals(request.Path, "/LicenseService/ReportProcessor.asmx", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string action;
            request.Headers.TryGetValue("SOAPAction", out action);
            if (request.Method != "POST" || (action ?? string.Empty).Trim('"') != ServiceNamespace + "PostBugReport")
            {
                return Fault(response, "Only the SOAP 1.1 action " + ServiceNamespace + "PostBugReport is served.");
            }
            XElement report;
            try
            {
                report = XDocument.Parse(request.BodyText).Root.Element(XName.Get("Body", SoapNamespace))
                    .Element(XName.Get("PostBugReport", ServiceNamespace)).Element(XName.Get("report", ServiceNamespace));
            }
            catch (Exception e)
            {
                return Fault(response, "The request is not a PostBugReport envelope: " + e.Message);
            }
            if (report == null)
            {
                return Fault(response, "The report is missing.");
            }
            Directory.CreateDirectory(ReportsFolder);
            string file = Path.Combine(ReportsFolder, "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
            File.WriteAllText(file, report.Value, new UTF8Encoding(false));
            response.SetText("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body><PostBugReportResponse xmlns=\"" + ServiceNamespace + "\" /></soap:Body></soap:Envelope>", "text/xml");
            return true;
        }

        private static bool Fault(StandInResponse response, string message)
        {
            response.StatusCode = 500;
            response.SetText("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body><soap:Fault><faultcode>soap:Client</faultcode><faultstring>"
                + System.Security.SecurityElement.Escape(message) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>", "text/xml");
            return true;
        }
    }
}
