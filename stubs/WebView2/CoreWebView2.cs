// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 and its event argument types (WebView2 NuGet package):
// one Chromium page driven over the DevTools protocol; events are raised on the creating UI thread.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2MemoryUsageTargetLevel
{
    Normal = 0,
    Low = 1,
}

/// <summary>
/// WebView2's arguments also carry IsUserInitiated, IsRedirected, RequestHeaders and NavigationId;
/// this stub gives only the URI and Cancel.
/// </summary>
public class CoreWebView2NavigationStartingEventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }

    public bool Cancel { get; set; }
}

/// <summary>
/// This stub gives only IsSuccess; WebView2's arguments also carry WebErrorStatus, HttpStatusCode
/// and NavigationId.
/// </summary>
public class CoreWebView2NavigationCompletedEventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

    public string Uri { get; }
}

public class CoreWebView2WebResourceResponseView
{
    internal CoreWebView2WebResourceResponseView(int statusCode) => StatusCode = statusCode;

    public int StatusCode { get; }
}

public class CoreWebView2WebResourceResponseReceivedEventArgs
{
    internal CoreWebView2WebResourceResponseReceivedEventArgs(string uri, int statusCode)
    {
        Request = new(uri);
        Response = new(statusCode);
    }

    public CoreWebView2WebResourceRequest Request { get; }

    public CoreWebView2WebResourceResponseView Response { get; }
}

public class CoreWebView2BasicAuthenticationResponse
{
    public string UserName { get; set; } = "";

    public string Password { get; set; } = "";
}

public class CoreWebView2BasicAuthenticationRequestedEventArgs
{
    internal CoreWebView2BasicAuthenticationRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }

    public CoreWebView2BasicAuthenticationResponse Response { get; } = new();

    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }

    public string TryGetWebMessageAsString()
    {
        using var message = JsonDocument.Parse(WebMessageAsJson);
        return message.RootElement.ValueKind == JsonValueKind.String
            ? message.RootElement.GetString()!
            : throw new ArgumentException("The web message is not a string.");
    }
}

public class CoreWebView2
{
    private const string Binding = "__webview2PostMessage";

    // window.chrome.webview in the top document: postMessage goes out through the binding, and the host's
    // messages arrive as MessageEvents dispatched on the object itself.
    private const string Shim = "(() => { const post = globalThis." + Binding + "; delete globalThis." + Binding + ";" +
        " if (window !== window.top || typeof post !== 'function') return; const webview = new EventTarget();" +
        " webview.postMessage = message => post(JSON.stringify(message) ?? 'null');" +
        " window.chrome = window.chrome || {}; window.chrome.webview = webview; })();";

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly CoreWebView2Environment _environment;
    private readonly CdpConnection _connection;
    private readonly string _session;
    private readonly SynchronizationContext _ui;
    private string _mainFrame = "";
    private string? _navigationRequest;
    private bool _navigationPending, _navigationOk = true;
    private volatile bool _closed;
    private CoreWebView2MemoryUsageTargetLevel _memoryLevel;

    private CoreWebView2(CoreWebView2Environment environment, CdpConnection connection, string session,
        SynchronizationContext? ui)
    {
        _environment = environment;
        _connection = connection;
        _session = session;
        _ui = ui ?? new SynchronizationContext();
        BrowserProcessId = (uint)environment.Browser!.Id;
        connection.EventReceived += OnEvent;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;

    public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs>? BasicAuthenticationRequested;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public string Source { get; private set; } = "about:blank";

    public uint BrowserProcessId { get; }

    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel
    {
        get => _memoryLevel;
        set
        {
            // Only a change to Low asks the browser to shed memory; setting the same level again does nothing.
            if (value == CoreWebView2MemoryUsageTargetLevel.Low && _memoryLevel != value)
                _ = Send("Memory.simulatePressureNotification", new { level = "critical" });
            _memoryLevel = value;
        }
    }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext? ui)
    {
        var connection = await environment.StartBrowserAsync().ConfigureAwait(false);
        try
        {
            var targets = await connection.SendAsync("Target.getTargets").ConfigureAwait(false);
            var targetId = targets.GetProperty("targetInfos").EnumerateArray()
                .Where(t => t.GetProperty("type").GetString() == "page")
                .Select(t => t.GetProperty("targetId").GetString()).FirstOrDefault()
                ?? (await connection.SendAsync("Target.createTarget", new { url = "about:blank" }).ConfigureAwait(false))
                    .GetProperty("targetId").GetString();
            var attached = await connection.SendAsync("Target.attachToTarget", new { targetId, flatten = true })
                .ConfigureAwait(false);
            var core = new CoreWebView2(environment, connection, attached.GetProperty("sessionId").GetString()!, ui);
            var setup = new[]
            {
                core.Send("Page.enable"), core.Send("Runtime.enable"), core.Send("Network.enable"),
                // Every request pauses (only then does a 401/407 reach Fetch.authRequired); all but the
                // top-level document continue at once.
                core.Send("Fetch.enable", new
                {
                    patterns = new[] { new { urlPattern = "*", requestStage = "Request" } },
                    handleAuthRequests = true,
                }),
                core.Send("Runtime.addBinding", new { name = Binding }),
                core.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Shim }),
            };
            var frame = (await core.Send("Page.getFrameTree").ConfigureAwait(false))
                .GetProperty("frameTree").GetProperty("frame");
            await Task.WhenAll(setup).ConfigureAwait(false);
            core._mainFrame = frame.GetProperty("id").GetString()!;
            core.Source = frame.GetProperty("url").GetString()!;
            return core;
        }
        catch
        {
            environment.CloseBrowser();
            throw;
        }
    }

    private Task<JsonElement> Send(string method, object? parameters = null) =>
        _connection.SendAsync(method, parameters ?? new { }, _session);

    /// <summary>
    /// This stub sends an invalid URI on unchecked and discards the reply; WebView2's Navigate
    /// throws ArgumentException for it.
    /// </summary>
    public void Navigate(string uri) => _ = Send("Page.navigate", new { url = uri });

    public void Reload() => _ = Send("Page.reload");

    // WebView2's result text: JSON.stringify of the value, "null" for undefined or a thrown exception.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var evaluated = await Send("Runtime.evaluate", new { expression = javaScript }).ConfigureAwait(false);
        if (evaluated.TryGetProperty("exceptionDetails", out _)) return "null";
        var result = evaluated.GetProperty("result");
        switch (result.GetProperty("type").GetString())
        {
            case "string":
                return JsonSerializer.Serialize(result.GetProperty("value").GetString(), Relaxed);
            case "number":
                return result.TryGetProperty("value", out var number) ? number.GetRawText()
                    : result.GetProperty("unserializableValue").GetString() == "-0" ? "0" : "null";
            case "boolean":
                return result.GetProperty("value").GetRawText();
            case "object" when result.TryGetProperty("objectId", out var objectId):
                var text = await Send("Runtime.callFunctionOn", new
                {
                    objectId = objectId.GetString(),
                    functionDeclaration = "function () { return JSON.stringify(this); }",
                    returnByValue = true,
                }).ConfigureAwait(false);
                _ = Send("Runtime.releaseObject", new { objectId = objectId.GetString() });
                return !text.TryGetProperty("exceptionDetails", out _) &&
                    text.GetProperty("result").TryGetProperty("value", out var json) &&
                    json.ValueKind == JsonValueKind.String ? json.GetString()! : "null";
            default:
                return "null";
        }
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
        (await _connection.SendAsync(methodName, string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson,
            _session).ConfigureAwait(false)).GetRawText();

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        (await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }).ConfigureAwait(false))
            .GetProperty("identifier").GetString()!;

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        try { JsonDocument.Parse(webMessageAsJson).Dispose(); }
        catch (JsonException ex) { throw new ArgumentException("The web message is not JSON.", ex); }
        _ = Send("Runtime.evaluate", new
        {
            expression = "window.chrome?.webview?.dispatchEvent?.(new MessageEvent('message', { data: (" +
                webMessageAsJson + ") }))",
        });
    }

    internal void Close()
    {
        if (_closed) return;
        _closed = true;
        _connection.EventReceived -= OnEvent;
        _environment.CloseBrowser();
    }

    // Runs a handler on the UI thread, then `after` there too (also when the handler threw).
    private void Raise<T>(Func<EventHandler<T>?> handler, T args, Action? after = null) =>
        _ui.Post(_ =>
        {
            try { if (!_closed) handler()?.Invoke(this, args); }
            finally { if (!_closed) after?.Invoke(); }
        }, null);

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetString() : null;

    // Reader thread. Navigation state is only touched here.
    private void OnEvent(string method, string? session, JsonElement p)
    {
        if (session != _session || _closed) return;
        switch (method)
        {
            case "Fetch.requestPaused":
            {
                var requestId = Text(p, "requestId");
                if (Text(p, "resourceType") != "Document" || Text(p, "frameId") != _mainFrame)
                {
                    _ = Send("Fetch.continueRequest", new { requestId });
                    break;
                }
                var request = p.GetProperty("request");
                _navigationRequest = Text(p, "networkId");
                _navigationOk = true;
                var args = new CoreWebView2NavigationStartingEventArgs(Text(request, "url") + Text(request, "urlFragment"));
                Raise(() => NavigationStarting, args, () =>
                {
                    if (!args.Cancel)
                    {
                        _ = Send("Fetch.continueRequest", new { requestId });
                        return;
                    }
                    _ = Send("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                    NavigationCompleted?.Invoke(this, new(false));
                });
                break;
            }
            case "Fetch.authRequired":
            {
                var requestId = Text(p, "requestId");
                var challenge = p.GetProperty("authChallenge");
                var args = new CoreWebView2BasicAuthenticationRequestedEventArgs(Text(challenge, "source") == "Proxy"
                    ? Text(challenge, "origin")! : Text(p.GetProperty("request"), "url")!);
                Raise(() => BasicAuthenticationRequested, args, () =>
                {
                    var response = args.Response;
                    object answer = !args.Cancel && (response.UserName.Length > 0 || response.Password.Length > 0)
                        ? new { response = "ProvideCredentials", username = response.UserName, password = response.Password }
                        : new { response = "CancelAuth" };
                    _ = Send("Fetch.continueWithAuth", new { requestId, authChallengeResponse = answer });
                });
                break;
            }
            case "Network.responseReceived":
            {
                var response = p.GetProperty("response");
                var status = (int)response.GetProperty("status").GetDouble();
                if (Text(p, "requestId") == _navigationRequest) _navigationOk = status < 400;
                Raise(() => WebResourceResponseReceived,
                    new CoreWebView2WebResourceResponseReceivedEventArgs(Text(response, "url")!, status));
                break;
            }
            case "Network.loadingFailed":
                if (Text(p, "requestId") == _navigationRequest) _navigationOk = false;
                break;
            case "Page.frameNavigated":
            {
                var frame = p.GetProperty("frame");
                if (frame.TryGetProperty("parentId", out _)) break;
                _mainFrame = Text(frame, "id")!;
                var unreachable = Text(frame, "unreachableUrl");
                var url = Text(frame, "url")!;
                Source = unreachable ?? url + Text(frame, "urlFragment");
                // Pages that are not fetched (data:, about:) have no response to judge them by.
                if (unreachable is not null) _navigationOk = false;
                else if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) _navigationOk = true;
                _navigationPending = true;
                break;
            }
            case "Page.navigatedWithinDocument":
                if (Text(p, "frameId") == _mainFrame) Source = Text(p, "url")!;
                break;
            case "Page.loadEventFired":
                if (!_navigationPending) break;
                _navigationPending = false;
                Raise(() => NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(_navigationOk));
                break;
            case "Runtime.bindingCalled":
                if (Text(p, "name") == Binding)
                    Raise(() => WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Text(p, "payload")!));
                break;
        }
    }
}
