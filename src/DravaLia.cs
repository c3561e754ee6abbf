/*
 * Runs a loopback HTTP proxy that relays each browser connection through an upstream HTTP or
 * SOCKS5 proxy. It also supplies dark-themed WinForms pieces, stores per-account supply rules as
 * JSON, and turns those rules into a read-only text plan. In the bridge, the constructor starts
 * the listener and the accept loop, and the loop hands each client to its own task. HandleAsync
 * reads the request headers, negotiates a tunnel with the upstream, and then pumps bytes both ways
 * until one direction ends. SupplyPreferenceStore validates rules on both load and save, and
 * NpcSupplyPlanner formats the rules with any observed counts.
 */
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DravaLia;

// Loopback-only HTTP proxy bridge for Chromium/WebView2 that forwards HTTP/WebSocket traffic
// through the profile's upstream HTTP or SOCKS5 proxy, keeping credentials in-process.
internal sealed class Socks5HttpBridge : IDisposable
{
    private readonly string _upstreamHost;
    private readonly int _upstreamPort;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Upstream settings are copied from the profile once, at construction. When true, _http
    /// selects HTTP CONNECT negotiation; otherwise SOCKS5 is used.
    /// </summary>
    private readonly bool _http;
    /// <summary>
    /// Bound to loopback port 0, so the OS picks a free port, which LocalPort exposes for the
    /// browser's proxy setting.
    /// </summary>
    private readonly TcpListener _listener;
    /// <summary>
    /// Cancelling this ends the accept loop and is linked into every connection's tokens, so
    /// Dispose reaches all of them.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    public int LocalPort { get; }

    public Socks5HttpBridge(AccountProfile profile)
    {
        // The pattern match is case-sensitive, so any other mode string throws before a socket is
        // opened.
        if (profile.ProxyMode is not ("socks5" or "http")) throw new ArgumentException("Proxy phải là HTTP hoặc SOCKS5.");
        _http = profile.ProxyMode == "http";
        _upstreamHost = profile.ProxyHost;
        _upstreamPort = profile.ProxyPort;
        _username = profile.ProxyUser;
        _password = profile.ProxyPassword;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start(128);
        LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop is started without being awaited, so the constructor returns as soon as
        // the port is known.
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        // The loop ends when Dispose cancels _stop or stops the listener. Either one surfaces here
        // as a cancellation, disposal or socket exception, which breaks the loop.
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Each client is handled on its own task, so one slow handshake does not hold up
                // other accepts. The client is disposed when its handler returns.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        // I/O, socket and cancellation errors close just this connection quietly.
                        try { await HandleAsync(client, _stop.Token); }
                        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
                    }
                });
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
        }
    }

    /// <summary>
    /// Reads one byte at a time, so nothing after the blank line is taken from the stream. Any body
    /// or tunnelled TLS bytes stay for the pump. Headers are capped at 32 KiB.
    /// </summary>
    private static async Task<byte[]> ReadHeadersAsync(Stream stream, CancellationToken ct)
    {
        using var data = new MemoryStream();
        int matched = 0;
        while (data.Length < 32 * 1024)
        {
            var b = new byte[1];
            if (await stream.ReadAsync(b, ct) != 1) throw new EndOfStreamException();
            data.WriteByte(b[0]);
            // Counts progress through CR LF CR LF. For "\r\n\r\n" the state goes 1, 2, 3, 4. A CR
            // in any state restarts at 1, so "\r\r\n\r\n" still reaches 4, and any other byte
            // resets to 0.
            matched = (matched, b[0]) switch { (0, 13) => 1, (1, 10) => 2, (2, 13) => 3, (3, 10) => 4, (_, 13) => 1, _ => 0 };
            if (matched == 4) return data.ToArray();
        }
        throw new InvalidDataException("HTTP header too long");
    }

    private async Task HandleAsync(TcpClient client, CancellationToken quit)
    {
        // The 20-second limit covers the header read, the upstream connect, negotiation and the
        // rewritten request. The tunnel uses a separate token without the timeout, so long-lived
        // connections are not cut.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(quit);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        var clientStream = client.GetStream();
        // Latin1 maps each byte to one char and back. Header bytes above 127 therefore survive the
        // round trip unchanged.
        var request = Encoding.Latin1.GetString(await ReadHeadersAsync(clientStream, deadline.Token));
        var lf = request.IndexOf("\r\n", StringComparison.Ordinal);
        // A request line without CRLF, or without exactly three space-separated parts, closes the
        // client without any reply.
        if (lf < 0) return;
        var first = request[..lf].Split(' ');
        if (first.Length != 3) return;
        bool isConnect = first[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase);
        string host; int port;
        if (isConnect)
        {
            // The CONNECT target is an authority such as "example.com:8443"; a bad authority drops
            // the connection.
            if (!TryAuthority(first[1], 443, out host, out port)) return;
        }
        else
        {
            // Other methods need an absolute-form URI with the http or ws scheme. Origin-form
            // requests and other schemes are dropped.
            if (!Uri.TryCreate(first[1], UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "ws")) return;
            host = parsed.Host;
            port = parsed.Port;
        }
        using var upstream = new TcpClient();
        // The bridge always dials the configured upstream proxy, never the target itself.
        await upstream.ConnectAsync(_upstreamHost, _upstreamPort, deadline.Token);
        var serverStream = upstream.GetStream();
        if (_http) await HttpConnectAsync(serverStream, host, port, deadline.Token);
        else await Socks5ConnectAsync(serverStream, host, port, deadline.Token);
        // The browser receives 200 only after upstream negotiation succeeds. If negotiation
        // throws, the client is closed without a response.
        if (isConnect)
        {
            var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
            await clientStream.WriteAsync(ok, deadline.Token);
        }
        else
        {
            var uri = new Uri(first[1]);
            // The upstream server gets an origin-form request line with the original method and
            // HTTP version. The tunnel below is raw, so it carries this one request: the server is
            // asked to close after it (an upgrade keeps its own Connection header), and the browser
            // sends its next request, maybe for another host, on a new connection.
            var path = uri.PathAndQuery.Length == 0 ? "/" : uri.PathAndQuery;
            // The search starts with CRLF, so it only matches an Upgrade header and never text
            // inside the request line.
            var upgrade = request.IndexOf("\r\nUpgrade:", StringComparison.OrdinalIgnoreCase) >= 0;
            var headers = new StringBuilder();
            headers.Append(first[0]).Append(' ').Append(path).Append(' ').Append(first[2]).Append("\r\n");
            // Proxy-* headers are removed so the browser's proxy headers do not reach the origin.
            // Connection lines are kept only for upgrades. The empty lines at the end are dropped
            // by RemoveEmptyEntries, so the terminator is added back below.
            foreach (var line in request[(lf + 2)..].Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                if (!line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) &&
                    (upgrade || !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))) headers.Append(line).Append("\r\n");
            headers.Append(upgrade ? "\r\n" : "Connection: close\r\n\r\n");
            await serverStream.WriteAsync(Encoding.Latin1.GetBytes(headers.ToString()), deadline.Token);
        }
        using var tunnelStop = CancellationTokenSource.CreateLinkedTokenSource(quit);
        // One pump runs in each direction. When either one finishes, the other is cancelled, and
        // leaving the method disposes the upstream client, which closes the server socket.
        var a = PumpAsync(clientStream, serverStream, tunnelStop.Token);
        var b = PumpAsync(serverStream, clientStream, tunnelStop.Token);
        await Task.WhenAny(a, b);
        tunnelStop.Cancel();
    }

    private static bool TryAuthority(string authority, int defaultPort, out string host, out int port)
    {
        host = ""; port = defaultPort;
        if (!Uri.TryCreate("http://" + authority, UriKind.Absolute, out var uri)) return false;
        host = uri.Host; port = uri.Port;
        return !string.IsNullOrWhiteSpace(host) && port is > 0 and <= 65535;
    }

    /// <summary>
    /// Asks an HTTP upstream to open a tunnel. When a username is set, it sends Basic credentials
    /// made from the base64 of the UTF-8 "user:password". An IPv6 host is bracketed, so "::1" with
    /// port 443 becomes "[::1]:443".
    /// </summary>
    private async Task HttpConnectAsync(Stream stream, string host, int port, CancellationToken ct)
    {
        var target = (host.Contains(':') ? "[" + host.Trim('[', ']') + "]" : host) + ":" + port;
        var auth = string.IsNullOrEmpty(_username) ? "" : "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_username + ":" + _password)) + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n{auth}\r\n"), ct);
        var response = Encoding.Latin1.GetString(await ReadHeadersAsync(stream, ct));
        // The status line "HTTP/1.1 200 Connection established" splits so that parts[1] is "200".
        // Any other status, including other 2xx codes, throws, and the connection task swallows
        // that error.
        var parts = response.Split('\r', '\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[1] != "200") throw new IOException("HTTP proxy CONNECT rejected");
    }

    /// <summary>
    /// Runs the SOCKS5 client handshake (RFC 1928, with RFC 1929 username/password). The greeting
    /// always offers "no auth" (0) and adds method 2 only when a username is configured.
    /// </summary>
    private async Task Socks5ConnectAsync(Stream s, string host, int port, CancellationToken ct)
    {
        bool hasUser = !string.IsNullOrEmpty(_username);
        await s.WriteAsync(hasUser ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, ct);
        var hello = new byte[2]; await s.ReadExactlyAsync(hello, ct);
        // The server names its chosen method in the second byte; 255 means none of the offered
        // methods is acceptable.
        if (hello[0] != 5 || hello[1] == 255) throw new IOException("SOCKS5 rejects authentication methods");
        if (hello[1] == 2)
        {
            if (!hasUser) throw new IOException("SOCKS5 credentials required");
            var u = Encoding.UTF8.GetBytes(_username); var p = Encoding.UTF8.GetBytes(_password);
            // The sub-negotiation stores each length in one byte, so the username must be 1–255
            // bytes and the password at most 255.
            if (u.Length is < 1 or > 255 || p.Length > 255) throw new IOException("SOCKS5 credentials too long");
            // Layout: sub-version 1, username length, username, password length, password. Only
            // the status byte of the reply is checked, and 0 means success.
            var auth = new byte[3 + u.Length + p.Length]; auth[0] = 1; auth[1] = (byte)u.Length;
            u.CopyTo(auth, 2); auth[2 + u.Length] = (byte)p.Length; p.CopyTo(auth, 3 + u.Length);
            await s.WriteAsync(auth, ct); var authReply = new byte[2]; await s.ReadExactlyAsync(authReply, ct);
            if (authReply[1] != 0) throw new IOException("SOCKS5 authentication rejected");
        }
        else if (hello[1] != 0) throw new IOException("SOCKS5 unsupported authentication method");
        byte[] addr; byte type;
        // Literal IPv4 uses address type 1 with 4 bytes and IPv6 uses type 4 with 16 bytes.
        // Anything else is sent as an ASCII domain (type 3) with a length prefix.
        if (IPAddress.TryParse(host, out var ip)) { addr = ip.GetAddressBytes(); type = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4; }
        else
        {
            var h = Encoding.ASCII.GetBytes(host); if (h.Length is < 1 or > 255) throw new IOException("Invalid SOCKS5 hostname");
            type = 3; addr = new byte[h.Length + 1]; addr[0] = (byte)h.Length; h.CopyTo(addr, 1);
        }
        // CONNECT request: version 5, command 1, reserved 0, address type, address, then the port
        // big-endian. Port 443 becomes the bytes 1, 187.
        var req = new byte[4 + addr.Length + 2]; req[0] = 5; req[1] = 1; req[2] = 0; req[3] = type;
        addr.CopyTo(req, 4); req[^2] = (byte)(port >> 8); req[^1] = (byte)port;
        await s.WriteAsync(req, ct);
        var reply = new byte[4]; await s.ReadExactlyAsync(reply, ct);
        if (reply[0] != 5 || reply[1] != 0) throw new IOException($"SOCKS5 CONNECT rejected ({reply[1]})");
        // The length of the bound address in the reply depends on its type, and a domain reply
        // needs its length byte read first. The address plus 2 port bytes is then consumed, so the
        // tunnel starts exactly at the target's data.
        int remain = reply[3] switch { 1 => 4, 4 => 16, 3 => await ReadDomainLengthAsync(s, ct), _ => throw new IOException("Invalid SOCKS5 address type") };
        var rest = new byte[remain + 2]; await s.ReadExactlyAsync(rest, ct);
    }

    private static async Task<int> ReadDomainLengthAsync(Stream stream, CancellationToken ct)
    {
        var length = new byte[1]; await stream.ReadExactlyAsync(length, ct); return length[0];
    }

    /// <summary>
    /// Copies with a 32 KiB buffer. Close and cancel errors are swallowed, so a pump always
    /// completes normally and WhenAny just sees it finish.
    /// </summary>
    private static async Task PumpAsync(Stream input, Stream output, CancellationToken token)
    {
        try { await input.CopyToAsync(output, 32768, token); }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Cancelling first signals the accept loop and every open connection; stopping the listener
    /// then releases the port.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _listener.Stop(); _stop.Dispose(); }
}

/// <summary>
/// Shared palette and factory helpers that give controls the same dark look.
/// </summary>
internal static class StudioTheme
{
    public static readonly Color Background = Color.FromArgb(15, 19, 27);
    public static readonly Color Surface = Color.FromArgb(23, 29, 40);
    public static readonly Color Raised = Color.FromArgb(30, 38, 51);
    public static readonly Color Border = Color.FromArgb(46, 57, 73);
    public static readonly Color Text = Color.FromArgb(233, 238, 246);
    public static readonly Color Muted = Color.FromArgb(146, 160, 181);
    public static readonly Color Accent = Color.FromArgb(70, 207, 170);

    /// <summary>
    /// Primary buttons use the accent background with dark bold text. Other buttons use the raised
    /// surface with normal text. Every button is 38 px high with an 8 px right margin.
    /// </summary>
    public static Button Button(string text, EventHandler action, int width = 130, bool primary = false) => new Button()
    {
        Text = text, Width = width, Height = 38,
        BackColor = primary ? Accent : Raised, ForeColor = primary ? Background : Text,
        FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        Font = new Font("Segoe UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(0, 0, 8, 0), UseVisualStyleBackColor = false
    }.WithClick(action, primary);

    /// <summary>
    /// Primary buttons get no border and a lighter accent on hover; the others get a 1 px border.
    /// The click handler is attached here, and the same button is returned for chaining.
    /// </summary>
    private static Button WithClick(this Button b, EventHandler action, bool primary)
    {
        b.FlatAppearance.BorderSize = primary ? 0 : 1; b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(98, 223, 188) : Color.FromArgb(43, 55, 72);
        b.Click += action;
        return b;
    }

    /// <summary>
    /// The label fills its cell, centred vertically and aligned left, with an ellipsis on overflow.
    /// The colour defaults to Text when none is given.
    /// </summary>
    public static Label Label(string text, float size = 10, bool bold = false, Color? color = default)
        => new() { Text = text, ForeColor = color ?? Text, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = Padding.Empty };
}

internal sealed class StudioTabs : TabControl
{
    /// <summary>
    /// After the default handling, three messages are painted over. For the first one it draws
    /// through the window handle; for the other two it draws onto the device context passed in
    /// WParam. Only tabbed controls are painted, because TabCount must be above zero.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if ((m.Msg == 0x000F || m.Msg == 0x0317 || m.Msg == 0x0318) && TabCount > 0)
        {
            using var g = m.Msg == 0x000F ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(m.WParam);
            using var fill = new SolidBrush(StudioTheme.Background);
            var tab = GetTabRect(TabCount - 1);
            // Fills from one pixel right of the last tab header to the right edge, down to the
            // header's bottom. Math.Max keeps the width non-negative when the headers overflow the
            // control.
            g.FillRectangle(fill, tab.Right + 1, 0, Math.Max(0, Width - tab.Right - 1), tab.Bottom + 1);
            using var pen = new Pen(StudioTheme.Border, 2);
            // A 2 px border frames the page area below the headers. The height is clamped at zero
            // for very short controls.
            g.DrawRectangle(pen, 1, tab.Bottom + 1, Width - 3, Math.Max(0, Height - tab.Bottom - 3));
        }
    }
    public StudioTabs()
    {
        // Owner-draw fixed mode is what makes OnDrawItem run, and every header is 154 by 42 px.
        Dock = DockStyle.Fill; DrawMode = TabDrawMode.OwnerDrawFixed; SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(154, 42); Padding = new Point(16, 8); Font = new Font("Segoe UI", 9F);
    }
    /// <summary>
    /// Each header gets a surface fill. The selected header also gets a 3 px accent underline,
    /// inset 10 px on both sides, and its text is drawn in accent instead of muted.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        bool selected = e.Index == SelectedIndex;
        using var bg = new SolidBrush(StudioTheme.Surface);
        e.Graphics.FillRectangle(bg, e.Bounds);
        if (selected)
        {
            using var indicator = new SolidBrush(StudioTheme.Accent);
            e.Graphics.FillRectangle(indicator, e.Bounds.Left + 10, e.Bounds.Bottom - 3, e.Bounds.Width - 20, 3);
        }
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, selected ? StudioTheme.Accent : StudioTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

internal sealed class WelcomeArtwork : Control
{
    /// <summary>
    /// Double buffering keeps the drawing from flickering when it repaints.
    /// </summary>
    public WelcomeArtwork() => DoubleBuffered = true;
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Everything is placed relative to the control's centre, so the drawing stays centred when
        // the control is resized.
        int cx = Width / 2, cy = Height / 2;
        using var ring = new Pen(StudioTheme.Border, 1);
        using var accent = new Pen(StudioTheme.Accent, 2);
        using var nodeFill = new SolidBrush(StudioTheme.Raised);
        g.DrawEllipse(ring, cx - 90, cy - 90, 180, 180);
        g.DrawEllipse(ring, cx - 65, cy - 65, 130, 130);
        // Three spokes run from the centre to filled nodes with accent outlines. The nodes are
        // drawn after the rings so they cover them.
        foreach (var p in new[] { new Point(cx - 62, cy - 38), new Point(cx + 64, cy - 24), new Point(cx + 4, cy + 65) })
        {
            g.DrawLine(ring, cx, cy, p.X, p.Y); g.FillEllipse(nodeFill, p.X - 12, p.Y - 12, 24, 24); g.DrawEllipse(accent, p.X - 12, p.Y - 12, 24, 24);
        }
        g.FillRectangle(nodeFill, cx - 28, cy - 24, 56, 48); g.DrawRectangle(accent, cx - 28, cy - 24, 56, 48);
        using var font = new Font("Segoe UI", 15, FontStyle.Bold);
        TextRenderer.DrawText(g, "YL", font, new Rectangle(cx - 28, cy - 24, 56, 48), StudioTheme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

internal static class SupplyPreferenceStore
{
    /// <summary>
    /// Only a 32-hex-digit GUID in "N" format gives a path, so the file name cannot contain
    /// separators. Any other id returns null.
    /// </summary>
    private static string PathFor(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) return null;
        return System.IO.Path.Combine(ProfileStore.Root, "supply-preferences", id + ".json");
    }

    /// <summary>
    /// Leaves profile.Supply unchanged when there is no file, the file is over 8192 bytes, it
    /// cannot be read, the JSON is bad or null, or the rules fail Valid.
    /// </summary>
    internal static void Apply(AccountProfile profile)
    {
        var path = PathFor(profile.Id);
        if (path == null || !System.IO.File.Exists(path)) return;
        try
        {
            if (new System.IO.FileInfo(path).Length > 8192) return;
            var loaded = JsonSerializer.Deserialize<SupplyRules>(System.IO.File.ReadAllText(path));
            if (loaded != null && Valid(loaded)) profile.Supply = loaded;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Item ids must be non-negative and target counts 1–30000. Unit prices must be 1–1000000 and
    /// the spend per visit 1–1000000000.
    /// </summary>
    internal static bool Valid(SupplyRules r)
    {
        return r.HealthPotionItemId >= 0 && r.ManaPotionItemId >= 0 &&
               r.HealthTargetCount is >= 1 and <= 30000 && r.ManaTargetCount is >= 1 and <= 30000 &&
               r.HealthMaxUnitPrice is >= 1 and <= 1000000 && r.ManaMaxUnitPrice is >= 1 and <= 1000000 &&
               r.MaxSpendPerVisit is >= 1 and <= 1000000000L;
    }

    /// <summary>
    /// Validates before touching the disk. It writes a .tmp file and then moves it over the target,
    /// so the stored file is replaced only once fully written.
    /// </summary>
    internal static void Save(string profileId, SupplyRules rules)
    {
        var path = PathFor(profileId) ?? throw new ArgumentException("Mã tài khoản không hợp lệ");
        if (!Valid(rules)) throw new ArgumentException("Quy tắc mua máu/sâm không hợp lệ");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(rules));
        System.IO.File.Move(path + ".tmp", path, true);
    }
}

// Per-account planning preferences.
public sealed class SupplyRules
{
    /// <summary>
    /// Free text that TryParseIds reads as a list of item ids.
    /// </summary>
    public string SellItemIds { get; set; } = "";
    public bool NativeAutoPurchaseEnabled { get; set; }
    public bool EnableSelling { get; set; }
    public bool EnableHealthPurchase { get; set; }
    public int HealthPotionItemId { get; set; }
    public int HealthBuyWhenLessThan { get; set; } = 20;
    public int HealthTargetCount { get; set; } = 100;
    public int HealthMaxUnitPrice { get; set; } = 100;
    public bool EnableManaPurchase { get; set; }
    public int ManaPotionItemId { get; set; }
    public int ManaBuyWhenLessThan { get; set; } = 20;
    public int ManaTargetCount { get; set; } = 100;
    public int ManaMaxUnitPrice { get; set; } = 120;
    public long MaxSpendPerVisit { get; set; } = 1000000;
    public string ShopNpcLabel { get; set; } = "";
    public bool RequireConfirmation { get; set; } = true;
}

internal static class NpcSupplyPlanner
{
    /// <summary>
    /// Separators are commas, semicolons, whitespace and newlines. NumberStyles.None allows digits
    /// only, so "-5", "+5" and "1.0" fail, and so does 0. Any bad token makes the whole parse fail
    /// and leaves ids empty. Duplicates merge and the result is sorted, so "30, 7;7 12" gives 7,
    /// 12, 30, and empty text returns true with no ids.
    /// </summary>
    public static bool TryParseIds(string text, out int[] ids)
    {
        ids = Array.Empty<int>();
        var parts = text.Split(new[] { ',', ';', '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var set = new HashSet<int>();
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0) return false;
            set.Add(id);
        }
        ids = set.OrderBy(x => x).ToArray();
        return true;
    }

    /// <summary>
    /// Builds a fixed header, a selling line, one advice line each for health and mana, and closing
    /// notes, joined with newlines. The spend limit uses vi-VN grouping, so 1000000 shows as
    /// "1.000.000".
    /// </summary>
    public static string Explain(SupplyRules rules, int? observedHp, int? observedMp)
    {
        var lines = new List<string>
        {
            "KẾ HOẠCH TIẾP TẾ (CHỈ HIỂN THỊ, KHÔNG GỬI LỆNH GAME)",
            "NPC: " + (string.IsNullOrWhiteSpace(rules.ShopNpcLabel) ? "Chưa chọn NPC" : rules.ShopNpcLabel),
            "Giới hạn ngân lượng mỗi lượt: " + rules.MaxSpendPerVisit.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")),
            "Bắt xác nhận trước giao dịch: " + (rules.RequireConfirmation ? "Có" : "Không (chỉ là cấu hình)")
        };

        if (rules.EnableSelling)
        {
            // The return value is ignored, so an unparseable list is reported the same way as an
            // empty one.
            TryParseIds(rules.SellItemIds, out var ids);
            lines.Add(ids.Length == 0 ? "Bán: ĐÃ BẬT nhưng danh sách ID trống => KHÔNG bán gì." : "Bán: CHỈ các ID trong danh sách cho phép: " + string.Join(", ", ids));
        }
        else lines.Add("Bán: Tắt; mọi đồ trong túi được giữ nguyên.");

        lines.Add(PurchaseAdvice("MÁU", rules.EnableHealthPurchase, rules.HealthPotionItemId, rules.HealthBuyWhenLessThan, rules.HealthTargetCount, observedHp));
        lines.Add(PurchaseAdvice("SÂM / MP", rules.EnableManaPurchase, rules.ManaPotionItemId, rules.ManaBuyWhenLessThan, rules.ManaTargetCount, observedMp));
        lines.Add("");
        lines.Add("CHƯA ĐƯỢC KẾT NỐI: dữ liệu túi đồ, NPC, giá bán/mua và hành động giao dịch của MelriRix.");
        lines.Add("Bảng kế hoạch này không thực hiện giao dịch. Tự bán trang bị dùng nút Auto bán đồ và bộ lọc riêng.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in order: disabled, then a missing item id, then an unknown count, then a count
    /// already at or above the threshold. With threshold 20, target 100 and 15 observed, it
    /// suggests 85. Math.Max gives 0 when the target is below the observed count.
    /// </summary>
    private static string PurchaseAdvice(string title, bool enabled, int itemId, int threshold, int target, int? observed)
    {
        if (!enabled) return title + ": Tắt.";
        if (itemId <= 0) return title + ": Chưa có ID vật phẩm hợp lệ. Không thực hiện.";
        if (observed == null) return $"{title}: Nếu dưới {threshold} thì cần mua đủ {target} (ID {itemId}); chưa có số lượng thực tế.";
        if (observed >= threshold) return $"{title}: Đang có {observed}; chưa cần mua.";
        var delta = Math.Max(0, target - observed.Value);
        return $"{title}: Đang có {observed}; đề xuất mua {delta} vật phẩm (ID {itemId}); CHƯA THỰC HIỆN.";
    }
}
