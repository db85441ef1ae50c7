using System;
using System.Net;
using System.Text;
using DorleLia.Managers;
using Newtonsoft.Json.Linq;

namespace DorleLia.Tools
{
    /// <summary>
    /// Downloads the user's provisioning file (JSON) from https://address/provisioning.
    /// </summary>
    public class Provisioning : IDisposable
    {
        private readonly string m_username;
        private readonly string m_password;
        private readonly string m_address;
        private string m_content;

        public Provisioning(string username, string password, string address)
        {
            m_username = username;
            m_password = password;
            m_address = address;
        }

        /// <summary>
        /// Null when the file is downloaded, else the failure's name: the HTTP status code's name
        /// ("Unauthorized") or the connection failure's ("NameResolutionFailure").
        /// </summary>
        public string GetProvisioning()
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    string credentials = m_username + ":" + m_password;
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                    m_content = client.DownloadString("https://" + m_address + "/provisioning");
                }
                return null;
            }
            catch (WebException e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Provisioning download failed : " + e, LogType.Prov);
                var response = e.Response as HttpWebResponse;
                return response != null ? response.StatusCode.ToString() : e.Status.ToString();
            }
        }

        /// <summary>
        /// The downloaded provisioning, as a JSON object.
        /// </summary>
        public object LoadProvisioning()
        {
            return JObject.Parse(m_content);
        }

        public void Dispose()
        {
            m_content = null;
        }
    }
}
