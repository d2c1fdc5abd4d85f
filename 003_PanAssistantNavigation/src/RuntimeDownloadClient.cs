using System.Net;

namespace PanAssistantNavigation
{
    /// <summary>Downloads the WebView2 runtime installer; WebClient's API as BrowserRuntime calls it.</summary>
    internal sealed class RuntimeDownloadClient : WebClient
    {
    }
}
