// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (WebView2 NuGet package): instead of the
// Edge runtime it starts Debian's Chromium headless with a DevTools port and reports its process tree.
using System.Diagnostics;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public string AdditionalBrowserArguments { get; set; } = "";
}

public class CoreWebView2ProcessInfo
{
    internal CoreWebView2ProcessInfo(int processId) => ProcessId = processId;

    public int ProcessId { get; }
}

public class CoreWebView2Environment
{
    private readonly string _executable, _userDataFolder, _arguments;
    private Process? _browser;
    private CdpConnection? _connection;

    private CoreWebView2Environment(string executable, string userDataFolder, string arguments)
    {
        _executable = executable;
        _userDataFolder = userDataFolder;
        _arguments = arguments;
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        // Like WebView2, no process starts here; the first WebView2 control starts the browser.
        userDataFolder ??= (System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "app") + ".WebView2";
        // This stub only builds the path, so a missing browser shows up when the first control
        // starts; WebView2's CreateAsync throws WebView2RuntimeNotFoundException when it finds no
        // runtime.
        var executable = Path.Combine(browserExecutableFolder ?? "/usr/lib/chromium", "chromium");
        return Task.FromResult(new CoreWebView2Environment(executable, Path.GetFullPath(userDataFolder),
            options?.AdditionalBrowserArguments ?? ""));
    }

    internal Process? Browser => _browser;

    public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
    {
        var browser = _browser;
        if (browser is null || browser.HasExited) return Array.Empty<CoreWebView2ProcessInfo>();
        return ProcessTree(browser.Id).Select(id => new CoreWebView2ProcessInfo(id)).ToList();
    }

    // The process and its descendants, from the parent ids in /proc/<pid>/stat.
    private static List<int> ProcessTree(int root)
    {
        var children = new Dictionary<int, List<int>>();
        foreach (var directory in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid)) continue;
            string stat;
            try { stat = File.ReadAllText(directory + "/stat"); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            var parent = int.Parse(fields[1]);
            if (!children.TryGetValue(parent, out var list)) children[parent] = list = new();
            list.Add(pid);
        }
        var tree = new List<int> { root };
        for (var i = 0; i < tree.Count; i++)
            if (children.TryGetValue(tree[i], out var list)) tree.AddRange(list);
        return tree;
    }

    internal async Task<CdpConnection> StartBrowserAsync()
    {
        // A second control on one environment throws in this stub; WebView2 lets several controls
        // share an environment and its browser process.
        if (_connection is not null) throw new InvalidOperationException("The browser of this environment is in use.");
        Directory.CreateDirectory(_userDataFolder);
        var portFile = Path.Combine(_userDataFolder, "DevToolsActivePort");
        File.Delete(portFile);
        var arguments = string.Join(" ", new[]
        {
            "--headless=new", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--disable-dev-shm-usage",
            "--disable-features=NetworkTimeServiceQuerying,HttpsUpgrades", "--remote-debugging-port=0", "--ignore-certificate-errors",
            "--proxy-bypass-list=<-loopback>", Quote("--user-data-dir=" + _userDataFolder),
            Quote("--host-resolver-rules=" + HostResolverRules()), _arguments, "about:blank",
        });
        var process = Process.Start(new ProcessStartInfo(_executable, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _browser = process;
        CdpConnection.StartThread(() => process.StandardOutput.ReadToEnd(), "chromium-stdout");
        CdpConnection.StartThread(() => process.StandardError.ReadToEnd(), "chromium-stderr");
        try
        {
            // DevToolsActivePort: line 1 the port, line 2 the browser's WebSocket path.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string[] lines;
            while (!File.Exists(portFile) || (lines = File.ReadAllLines(portFile)).Length < 2 || lines[1].Length == 0)
            {
                if (process.HasExited) throw new InvalidOperationException("Chromium exited with code " + process.ExitCode + ".");
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Chromium did not open its DevTools port.");
                await Task.Delay(50);
            }
            return _connection = await CdpConnection.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}"));
        }
        catch
        {
            CloseBrowser();
            throw;
        }
    }

    private static string Quote(string argument) => "\"" + argument + "\"";

    // Names that /etc/hosts maps to loopback resolve there; every other name fails without a DNS query.
    private static string HostResolverRules()
    {
        var rules = new List<string>();
        foreach (var line in File.ReadAllLines("/etc/hosts"))
        {
            var fields = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || !fields[0].StartsWith("127.", StringComparison.Ordinal)) continue;
            rules.AddRange(fields.Skip(1).Select(name => $"MAP {name} {fields[0]}"));
        }
        // Loopback literals stay excluded: the rules also apply to the proxy host (127.0.0.2...).
        rules.Add("MAP * ~NOTFOUND , EXCLUDE localhost , EXCLUDE 127.*");
        return string.Join(", ", rules);
    }

    // Browser.close, then the process and any child still alive are killed.
    internal void CloseBrowser()
    {
        var process = _browser;
        var connection = _connection;
        _browser = null;
        _connection = null;
        if (process is null) return;
        var tree = process.HasExited ? new List<int>() : ProcessTree(process.Id);
        try { connection?.SendAsync("Browser.close").Wait(2000); }
        catch (AggregateException) { }
        if (!process.WaitForExit(3000))
            try { process.Kill(); } catch (InvalidOperationException) { }
        foreach (var pid in tree.Skip(1))
        {
            try { using var child = Process.GetProcessById(pid); child.Kill(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        connection?.Dispose();
        process.Dispose();
    }
}
