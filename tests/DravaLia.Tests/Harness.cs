/*
 * Shared test plumbing. A module initializer sends the data folder to a per-process temp directory
 * and starts one STA thread that runs a WinForms message loop. Ui hands each async test body to
 * that thread through a queue, which the thread's timer drains, and blocks the test until the body
 * ends. Until and PollAsync poll with timeouts, and Account and StartAsync build profiles and
 * worker panes. Window reaches non-public members by reflection and answers message boxes. Game
 * waits for a pane to reach the world and sets or reads accounts through the admin API.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaLia.Tests;

// Test support: one WinForms thread for every test, a private data folder, and the stand-in game's admin API.
internal static class Harness
{
    private static readonly BlockingQueue Work = new();

    [ModuleInitializer]
    internal static void Isolate()
    {
        // ProfileStore.Root follows the data folder; worker processes inherit it.
        var data = Path.Combine(Path.GetTempPath(), "dravalia-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var thread = new Thread(() =>
        {
            // With this context installed, every await inside a queued job resumes on this same
            // thread, so test bodies touch controls only from it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using var timer = new System.Windows.Forms.Timer { Interval = 20 };
            // Each tick runs every queued job. An async job runs here up to its first await and
            // continues later through the context above.
            timer.Tick += (_, _) => { while (Work.TryTake(out var job)) job(); };
            timer.Start();
            Application.Run();
        }) { IsBackground = true, Name = "ui" };
        // WinForms needs a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs an async body on the UI thread and waits for it.</summary>
    internal static void Ui(Func<Task> body, int seconds = 180)
    {
        var done = new TaskCompletionSource<bool>();
        Work.Add(async () =>
        {
            try { await body(); done.TrySetResult(true); }
            catch (Exception ex) { done.TrySetException(ex); }
        });
        // This blocks the calling test thread, not the UI thread. With the default 180 s, a body
        // that never finishes fails the test with a timeout.
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("UI body did not finish");
        // The task holds an AggregateException. Rethrowing its inner exception keeps the original
        // type and stack, so assertion failures read as usual.
        if (done.Task.Exception is { } error) ExceptionDispatchInfo.Capture(error.InnerException!).Throw();
    }

    /// <summary>
    /// The condition is tested before any wait, so a condition that is already true returns at
    /// once. Otherwise step runs and then the delay. With 90 s and 2000 ms, that allows about 45
    /// passes before the timeout.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds, Func<Task>? step = null, int intervalMs = 250)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
            if (step != null) await step();
            await Task.Delay(intervalMs);
        }
    }

    internal static async Task<T> PollAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds)
    {
        var clock = Stopwatch.StartNew();
        // Reads once at once and then every 500 ms, and returns the first value that done accepts.
        for (var value = await read(); ; value = await read())
        {
            if (done(value)) return value;
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("value not reached in " + seconds + " s");
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// A profile remembers its game login only when a username is given, so Account(label) alone
    /// leaves the login unremembered.
    /// </summary>
    internal static AccountProfile Account(string label, string user = "") => new()
    {
        Label = label, GameUsername = user, GamePassword = "secret", RememberGameLogin = user.Length > 0,
        AutoReconnect = true
    };

    /// <summary>A worker-side pane in this process, its window shown and its session started.</summary>
    internal static async Task<SessionPane> StartAsync(AccountProfile profile)
    {
        var pane = new SessionPane(profile) { IsDedicatedWorker = true };
        pane.AttachWorkerBudget(BrowserCpuLimiter.ForDedicatedWorker());
        pane.EnsureAccountWindow().Show();
        await pane.StartOrShowAsync();
        return pane;
    }

    internal static void Stop(SessionPane pane)
    {
        pane.StopSilently();
        pane.DisposeAccountWindow();
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static async Task<JsonNode> GameAdminAsync(string path, string? json = null)
    {
        var uri = "https://play.melririx.com/admin/" + path;
        // Only the state path is read with GET. Every other path is a POST whose body is json, or
        // an empty object when json is null.
        using var response = path == "state"
            ? await Http.GetAsync(uri).ConfigureAwait(false)
            : await Http.PostAsync(uri, new StringContent(json ?? "{}", System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
        // A body that parses to JSON null becomes an empty object, so callers can still index the
        // result.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? new JsonObject();
    }

    internal static string UniqueUser(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

    private sealed class BlockingQueue
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _items = new();
        public void Add(Action job) => _items.Enqueue(job);
        public bool TryTake(out Action job) => _items.TryDequeue(out job!);
    }
}

// Reaches MainForm's private jobs the way its buttons and menus call them.
internal static class Window
{
    private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

    /// <summary>
    /// Because of the null-forgiving lookups, a misspelt member name fails with an exception
    /// instead of yielding null.
    /// </summary>
    internal static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, All)!.Invoke(target, args);

    internal static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, All)!.GetValue(target)!;

    /// <summary>Answers the next message box (a Form under Mono) and returns its text.</summary>
    internal static async Task<string> AnswerAsync(DialogResult answer)
    {
        Form? box = null;
        // Takes the newest visible box and polls for up to 20 s, because the box appears only
        // after the queued call shows it.
        await Harness.Until(() => (box = Application.OpenForms.Cast<Form>()
            .LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm")) != null, 20);
        // The message text sits in a private field. If that field is absent, the caption is
        // returned instead.
        var text = box!.GetType().GetField("msgbox_text", All)?.GetValue(box) as string ?? box.Text;
        // Setting DialogResult closes the modal box and returns the answer to the code that showed
        // it. The short delay lets that code carry on.
        box.DialogResult = answer;
        await Task.Delay(200);
        return text;
    }
}

internal static class Game
{
    /// <summary>A worker-side pane logged in through its saved login and standing in the world.</summary>
    internal static async Task<SessionPane> EnterAsync(AccountProfile profile)
    {
        var pane = await Harness.StartAsync(profile);
        // The worker's own cadence: a connection pass every 2 s.
        try { await Harness.Until(() => pane.LiveConnection.World && !pane.LiveConnection.Loading, 90, pane.RefreshConnectionAsync, 2000); }
        catch (TimeoutException) { throw new TimeoutException($"not in the world: {pane.LiveConnection.Phase} · {pane.StatusText}"); }
        return pane;
    }

    /// <summary>
    /// Replaces the account's bag with the given gold, room for 10 items and drops turned off. The
    /// bag holds five equipment pieces, one of them protected and one locked, plus 5 potions under
    /// id 1001.
    /// </summary>
    internal static Task<System.Text.Json.Nodes.JsonNode> SetBagAsync(string user, int gold) =>
        Harness.GameAdminAsync("account?user=" + user, "{\"gold\":" + gold + ",\"capacity\":10,\"drops\":false,\"items\":[" +
            "{\"itemId\":501,\"name\":\"Kiếm\",\"kind\":\"equipment\",\"price\":40},{\"itemId\":502,\"name\":\"Giáp\",\"kind\":\"equipment\",\"price\":40}," +
            "{\"itemId\":503,\"name\":\"Mũ\",\"kind\":\"equipment\",\"price\":40},{\"itemId\":504,\"name\":\"Nhẫn quý\",\"kind\":\"equipment\",\"price\":90,\"protected\":true}," +
            "{\"itemId\":505,\"name\":\"Ấn\",\"kind\":\"equipment\",\"price\":90,\"locked\":true},{\"itemId\":1001,\"kind\":\"potion\",\"count\":5}]}");

    internal static async Task<System.Text.Json.Nodes.JsonNode> AccountAsync(string user) =>
        (await Harness.GameAdminAsync("state"))["accounts"]!.AsArray().First(a => (string?)a!["user"] == user)!;

    internal static int Count(System.Text.Json.Nodes.JsonNode account, int itemId) =>
        account["items"]!.AsArray().Where(i => (int)i!["itemId"]! == itemId).Sum(i => (int)i!["count"]!);
}
