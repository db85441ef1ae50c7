/*
 * CheckVersion downloads and parses the published version file and keeps its version, date and
 * download URL in fields; the caller then compares and reads them. CheckVersion must run first, or
 * the getters return the defaults.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using DorleLia.Managers;
using Newtonsoft.Json.Linq;

namespace DorleLia.Tools
{
    /// <summary>
    /// Reads the published version file, {"version": "1.2.3.4", "date": "...", "url": "..."}, to
    /// tell whether a newer softphone can be downloaded.
    /// </summary>
    public class UpdateService
    {
        private const string VERSION_FILE_URL = "https://docs.example/softphone/version.json";
        /// <summary>
        /// Version 0.0 is lower than any assembly version, so IsUpper stays false until a file has
        /// been read.
        /// </summary>
        private Version m_webVersion = new Version(0, 0);
        private string m_dateFile = "";
        private string m_downloadUrl = "";

        public UpdateService CheckVersion()
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    JObject file = JObject.Parse(client.DownloadString(VERSION_FILE_URL));
                    // A missing or malformed version throws before the date and URL are set, which
                    // leaves all three fields unchanged.
                    m_webVersion = new Version((string)file["version"]);
                    m_dateFile = (string)file["date"] ?? "";
                    m_downloadUrl = (string)file["url"] ?? "";
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Can't read the published version : " + e, LogType.App);
            }
            return this;
        }

        /// <summary>
        /// True when the published version is newer than the running one.
        /// </summary>
        public bool IsUpper()
        {
            return m_webVersion > Assembly.GetExecutingAssembly().GetName().Version;
        }

        public Version GetWebVersion()
        {
            return m_webVersion;
        }

        public string GetDateFile()
        {
            return m_dateFile;
        }

        public string GetDownloadUrl()
        {
            return m_downloadUrl;
        }
    }
}
