using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;

namespace LaunchControlProcess
{
    /// <summary>
    /// Posts an error report over HTTP to the address in the BugzScoutUrl app setting (by default
    /// this machine). A failure to reach it surfaces as WebException.
    /// </summary>
    public static class BugzScout
    {
        public const string UrlSetting = "BugzScoutUrl";
        public const string DefaultUrl = "http://127.0.0.1:8950/ScoutSubmit";

        public static string Url
        {
            get { return ConfigurationManager.AppSettings[UrlSetting] ?? DefaultUrl; }
        }

        public static void Send(string title, Exception exception, string extra)
        {
            var form = new NameValueCollection
            {
                { "Description", title },
                { "Extra", (exception == null ? string.Empty : exception.ToString())
                           + (string.IsNullOrEmpty(extra) ? string.Empty : Environment.NewLine + extra) },
                { "Machine", Environment.MachineName }
            };
            using (var client = new WebClient())
            {
                client.UploadValues(Url, form);
            }
        }
    }
}
