using System;
using System.Net;


namespace updaterTalnerenNTLM
{
    /// <summary>
    /// Custom Web Request Creator for NTLM over Proxy
    /// </summary>
    public class TalnerenWebRequestCreator : System.Net.IWebRequestCreate
    {
        /// <summary>
        /// Turns a "talneren-http" address into plain "http" and routes it through the system
        /// default proxy, so this creator can be registered for that custom scheme.
        /// </summary>
        public WebRequest Create(Uri uri)
        {
            var wr = new SHttpWebRequest(new Uri("http" + uri.AbsoluteUri.Substring(uri.Scheme.Length)));
            wr.Proxy = WebRequest.DefaultWebProxy;
            return wr;
        }
    }
}
