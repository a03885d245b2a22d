using System.Net;

namespace brisaRex.Utilities
{
    /// <summary>
    /// The modules' downloader.
    /// </summary>
    public class ExtendedWebClient : WebClient
    {
    }
}
