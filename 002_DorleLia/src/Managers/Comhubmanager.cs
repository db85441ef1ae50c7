using System;
using System.Net;
using System.Text;
using DorleLia.Tools;

namespace DorleLia.Managers
{
    /// <summary>
    /// Requests to the provisioning server of the current profile.
    /// </summary>
    public class Comhubmanager
    {
        /// <summary>
        /// The body of an HTTPS GET of the given path on the current profile's address, with its
        /// login and password; null when the request fails.
        /// </summary>
        public string ExecRequest(string request)
        {
            try
            {
                Profile profile = Manager.Config.GetCurrentProfile();
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    string credentials = profile.Login + ":" + Crypto.DecryptRijndaelManaged(profile.Password);
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                    return client.DownloadString("https://" + profile.Address + "/" + request);
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Request " + request + " failed : " + e, LogType.Comhub);
                return null;
            }
        }
    }
}
