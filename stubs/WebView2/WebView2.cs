// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (WebView2 NuGet package): a plain control that owns
// one CoreWebView2; it does not draw the page. Disposing it closes the browser.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Task? _ensure;

    public CoreWebView2? CoreWebView2 { get; private set; }

    // Events of the CoreWebView2 are raised on the SynchronizationContext of the first caller.
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
        _ensure ??= CreateCoreAsync(environment);

    private async Task CreateCoreAsync(CoreWebView2Environment? environment)
    {
        var ui = SynchronizationContext.Current;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await Core.CoreWebView2.CreateAsync(environment, ui);
        if (IsDisposed)
        {
            core.Close();
            throw new ObjectDisposedException(nameof(WebView2));
        }
        CoreWebView2 = core;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
            CoreWebView2 = null;
        }
        base.Dispose(disposing);
    }
}
