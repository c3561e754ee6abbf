/*
 * Checks whether a profile's connection reaches the game's site by sending one GET through the
 * configured proxy, or directly, and timing it until the response headers arrive. The returned
 * tuple pairs a success flag with a user-facing message and the latency, which is null when no
 * response came back.
 */
using System.Diagnostics;
using System.Net;

namespace DravaLia;

internal static class ProxyDiagnostics
{
    public static async Task<(bool TransportOk, string Message, long? LatencyMs)> TestAsync(AccountProfile profile)
    {
        try
        {
            // Redirects are not followed, so a 3xx response counts as reached and the latency
            // covers only the first hop.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            // .NET Framework's HttpClient has no SOCKS: a SOCKS5 proxy is reached through the local
            // HTTP bridge, which does the SOCKS5 login itself.
            using var bridge = profile.ProxyMode == "socks5" ? new Socks5HttpBridge(profile) : null;
            // Any mode other than http or socks5 connects with no proxy at all, including the
            // system proxy settings.
            if (profile.ProxyMode is "http" or "socks5")
            {
                handler.UseProxy = true;
                // With the bridge, the proxy is the loopback port and the credentials stay inside
                // the bridge. For http, the profile's own scheme and authority are used, and
                // credentials are attached only when a user name is set.
                var proxy = new WebProxy(bridge != null ? "http://127.0.0.1:" + bridge.LocalPort : profile.ProxyMode + "://" + profile.ProxyAuthority);
                if (bridge == null && !string.IsNullOrWhiteSpace(profile.ProxyUser))
                    proxy.Credentials = new NetworkCredential(profile.ProxyUser, profile.ProxyPassword);
                handler.Proxy = proxy;
            }
            else
            {
                handler.UseProxy = false;
            }
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://play.melririx.com/");
            var stopwatch = Stopwatch.StartNew();
            // ResponseHeadersRead returns once headers arrive, so the body is not downloaded and
            // does not count toward latency.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            stopwatch.Stop();
            var latency = stopwatch.ElapsedMilliseconds;
            var code = (int)response.StatusCode;
            // 407 is checked first so it gets a credentials hint; 200–399 count as success, and
            // any other code is a failure that reports the code.
            if (code == 407)
                return (false, $"HTTP 407 sau {latency} ms: Proxy yêu cầu xác thực. Kiểm tra user / mật khẩu.", latency);
            if (code >= 200 && code < 400)
                return (true, $"Kết nối OK: HTTP {code} · {latency} ms ({(profile.ProxyMode == "direct" ? "mạng gốc" : "qua proxy")} đến trang game). Chưa bảo đảm WebSocket/Auto.", latency);
            return (false, $"Kết nối phản hồi HTTP {code} sau {latency} ms. Kiểm tra proxy hoặc chính sách máy chủ.", latency);
        }
        catch (TaskCanceledException)
        {
            // The client's 15-second Timeout surfaces as a TaskCanceledException.
            return (false, "Timeout sau 15 giây. Proxy/IP/đường truyền có thể không tới được game.", null);
        }
        catch (HttpRequestException exception)
        {
            return (false, "Lỗi kết nối: " + exception.GetType().Name + ". Có thể proxy không hỗ trợ HTTPS/SOCKS5 hoặc bị chặn.", null);
        }
        catch (Exception exception)
        {
            // Any other error reports only the exception type name and no latency.
            return (false, "Không thể kiểm tra: " + exception.GetType().Name, null);
        }
    }
}
