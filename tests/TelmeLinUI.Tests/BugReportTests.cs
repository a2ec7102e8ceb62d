/*
 * Sends one bug report end to end. A BugReport serialised with XmlSerializer is posted by
 * WebReporting.ReportProcessor through a StandInServer set as the default web proxy, and exactly
 * one stored file must then hold the same text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using VD.Core.Common;
using Xunit;

namespace TelmeLinUI.Tests
{
    public class BugReportTests
    {
        /// <summary>
        /// ReportABug's send: the report serialised as ReportABug does it, posted through the real
        /// SOAP client to the stand-in, which stores the same text.
        /// </summary>
        [Fact]
        public void BugReportIsPostedAndStored()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telmelin-reports-" + Guid.NewGuid().ToString("N"));
            // A fresh GUID folder for each run means any report found there can only be this one.
            Environment.SetEnvironmentVariable("TELMELIN_BUGREPORTS_DIR", folder);
            using (var server = new WebServer.StandInServer(0, null))
            {
                server.Start();
                // What http_proxy gives the program's default proxy.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
                var bugReport = new BugReport
                {
                    ShortDescription = "Crash on start",
                    AuthorEmail = "user@mail.example",
                    HowToReproduce = "Start the program",
                    TypeOfProblem = "Program error",
                    ActivityLog = new SerializableList<string> { "first entry", "second entry" }
                };
                string text;
                using (var stringWriter = new StringWriter())
                {
                    // The text is produced the same way the program serialises a report, so the
                    // stored file can be compared character for character.
                    new XmlSerializer(typeof(BugReport)).Serialize(stringWriter, bugReport);
                    text = stringWriter.ToString();
                }

                new WebReporting.ReportProcessor().PostBugReport(text);

                string stored = Directory.GetFiles(folder).Single();
                // Single fails unless exactly one file was stored, and that file's text must match
                // the serialised text exactly.
                Assert.Equal(text, File.ReadAllText(stored));
            }
        }
    }
}
