using System;
using System.Net;

namespace brisaRex.Utilities
{
    public static class NetworkTester
    {
        /// <summary>
        /// Sets the default proxy of all web requests from the saved settings, or none when
        /// UseProxy is off. The proxy always has credentials, since SHttpWebRequest asks them for
        /// its NTLM login.
        /// </summary>
        public static void ResetGlobalProxyToSavedSettings()
        {
            Settings settings = UpdaterConfiguration.settings;
            ServicePointManager.Expect100Continue = settings.Proxy_Expect100Continue;
            if (!settings.UseProxy)
            {
                WebRequest.DefaultWebProxy = null;
                return;
            }

            WebProxy proxy = new WebProxy(settings.ProxyUrl, Convert.ToInt32(settings.ProxyPort));
            if (settings.UseProxyAuth)
                proxy.Credentials = new NetworkCredential(settings.ProxyUser, settings.ProxyPassword);
            else
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            WebRequest.DefaultWebProxy = proxy;
        }
    }
}
