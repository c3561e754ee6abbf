// Stand-in for the users' upstream proxies: HTTP (CONNECT and absolute-form) and SOCKS5 (CONNECT), each with and
// without a login. Each connects out from its own loopback address, so the exit-IP echo tells them apart, and
// only to literal 127.x addresses or names that /etc/hosts maps to 127.x; others are refused without DNS.
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Proxies
{
    const string User = "demo", Password = "demo-pass";

    public static void Start()
    {
        Listen("127.0.0.2", 3128, (client, from) => HttpAsync(client, from, false));
        Listen("127.0.0.3", 3129, (client, from) => HttpAsync(client, from, true));
        Listen("127.0.0.4", 1080, (client, from) => SocksAsync(client, from, false));
        Listen("127.0.0.5", 1081, (client, from) => SocksAsync(client, from, true));
    }

    static void Listen(string address, int port, Func<Stream, IPAddress, Task> serve)
    {
        var from = IPAddress.Parse(address);
        var listener = new TcpListener(from, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var socket = await listener.AcceptSocketAsync();
                _ = Task.Run(async () =>
                {
                    using var client = new NetworkStream(socket, true);
                    try { await serve(client, from); }
                    catch (Exception exception) when (exception is IOException or SocketException) { }
                });
            }
        });
    }

    static async Task HttpAsync(Stream client, IPAddress from, bool login)
    {
        while (await ReadHeadAsync(client) is { } head)
        {
            var lines = head.Split("\r\n");
            var parts = lines[0].Split(' ');
            if (parts.Length != 3)
                return;
            var method = parts[0];
            if (login && !lines.Any(line => line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase) &&
                    line[20..].Trim().Split(' ', 2) is [var scheme, var token] && scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) &&
                    token.Trim() == Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password))))
            {
                // Keep a CONNECT connection for the retry with credentials; others may carry a body.
                await ReplyAsync(client, "407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"proxy\"\r\n", method != "CONNECT");
                if (method == "CONNECT")
                    continue;
                return;
            }
            if (!Uri.TryCreate(method == "CONNECT" ? "http://" + parts[1] : parts[1], UriKind.Absolute, out var uri) || uri.Scheme != "http")
            {
                await ReplyAsync(client, "400 Bad Request", "", true);
                return;
            }
            if (Resolve(uri.Host) is not { } ip)
            {
                await ReplyAsync(client, "403 Forbidden", "", true);
                return;
            }
            using var server = await ConnectAsync(from, ip, uri.Port);
            if (server is null)
            {
                await ReplyAsync(client, "502 Bad Gateway", "", true);
                return;
            }
            if (method == "CONNECT")
                await client.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            else
                await server.SendAsync(Encoding.Latin1.GetBytes($"{method} {uri.PathAndQuery} {parts[2]}\r\n" + string.Concat(lines.Skip(1)
                    .Where(line => !line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line + "\r\n")) + "Connection: close\r\n\r\n"));
            await PipeAsync(client, server);
            return;
        }
    }

    static async Task SocksAsync(Stream client, IPAddress from, bool login)
    {
        var greeting = await ReadAsync(client, 2);
        if (greeting[0] != 5)
            return;
        var method = login ? (byte)2 : (byte)0;
        var offered = (await ReadAsync(client, greeting[1])).Contains(method);
        await client.WriteAsync(new byte[] { 5, offered ? method : (byte)0xFF });
        if (!offered)
            return;
        if (login)
        {
            // RFC 1929: VER ULEN UNAME PLEN PASSWD
            var user = Encoding.UTF8.GetString(await ReadAsync(client, (await ReadAsync(client, 2))[1]));
            var password = Encoding.UTF8.GetString(await ReadAsync(client, (await ReadAsync(client, 1))[0]));
            var ok = user == User && password == Password;
            await client.WriteAsync(new byte[] { 1, ok ? (byte)0 : (byte)1 });
            if (!ok)
                return;
        }
        // VER CMD RSV ATYP DST.ADDR DST.PORT
        var request = await ReadAsync(client, 4);
        // SOCKS5 also has an IPv6 address type (4). This stub answers it with reply 8, address
        // type not supported, without reading its address or port.
        var host = request[3] switch
        {
            1 => new IPAddress(await ReadAsync(client, 4)).ToString(),
            3 => Encoding.ASCII.GetString(await ReadAsync(client, (await ReadAsync(client, 1))[0])),
            _ => null,
        };
        Socket? server = null;
        byte reply = 8;
        if (host is not null)
        {
            var port = await ReadAsync(client, 2);
            reply = request[1] != 1 ? (byte)7
                : Resolve(host) is not { } ip ? (byte)2
                : (server = await ConnectAsync(from, ip, port[0] << 8 | port[1])) is null ? (byte)5 : (byte)0;
        }
        var bound = server?.LocalEndPoint as IPEndPoint;
        await client.WriteAsync(new byte[] { 5, reply, 0, 1 }.Concat(bound?.Address.GetAddressBytes() ?? new byte[4])
            .Concat(new[] { (byte)((bound?.Port ?? 0) >> 8), (byte)(bound?.Port ?? 0) }).ToArray());
        if (server is not null)
            using (server)
                await PipeAsync(client, server);
    }

    // A literal 127.x address, or the first IPv4 address /etc/hosts gives the name if it is 127.x; else null.
    static IPAddress? Resolve(string host)
    {
        if (!IPAddress.TryParse(host, out var ip))
            ip = File.ReadLines("/etc/hosts")
                .Select(line => line.Split('#')[0].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Skip(1).Contains(host, StringComparer.OrdinalIgnoreCase))
                .Select(fields => IPAddress.TryParse(fields[0], out var address) ? address : null)
                .FirstOrDefault(address => address?.AddressFamily == AddressFamily.InterNetwork);
        return ip?.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 127 ? ip : null;
    }

    static async Task<Socket?> ConnectAsync(IPAddress from, IPAddress to, int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Bind(new IPEndPoint(from, 0));
            await socket.ConnectAsync(to, port);
            return socket;
        }
        catch (SocketException)
        {
            socket.Dispose();
            return null;
        }
    }

    static async Task PipeAsync(Stream client, Socket server)
    {
        using var upstream = new NetworkStream(server, false);
        await Task.WhenAny(client.CopyToAsync(upstream), upstream.CopyToAsync(client));
    }

    static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 65536 && await stream.ReadAsync(one) == 1)
        {
            head.Append((char)one[0]);
            if (one[0] == '\n' && head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                return head.ToString(0, head.Length - 4);
        }
        return null;
    }

    static async Task ReplyAsync(Stream client, string status, string headers, bool close) =>
        await client.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Content-Length: 0\r\n{(close ? "Connection: close\r\n" : "")}\r\n"));

    static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer);
        return buffer;
    }
}
