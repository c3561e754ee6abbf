using Microsoft.Web.WebView2.Core;

namespace DravaLia;

public sealed partial class SessionPane
{
    private void WarmServerSelectIfEnabled() => throw new NotImplementedException("issue 7");
    private Task TryLoginAsync(CoreWebView2 core, ConnectionSnapshot state, DateTime now) => throw new NotImplementedException("issue 7");
    private Task TryReconnectAsync(CoreWebView2 core, ConnectionSnapshot state, DateTime now, bool disconnected) => throw new NotImplementedException("issue 7");
}
