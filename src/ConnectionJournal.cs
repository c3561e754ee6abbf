using System.Text.Json;

namespace DravaLia;

/// <summary>
/// What window.__ylConnection.snapshot() reports, read with default JSON options (PascalCase keys).
/// </summary>
internal sealed class ConnectionSnapshot
{
    public string Phase { get; set; } = "";
    public string Signal { get; set; } = "";
    public string ModuleAsset { get; set; } = "";
    public string Paused { get; set; } = "";
    public string Error { get; set; } = "";
    public string NativeTarget { get; set; } = "";
    public string Account { get; set; } = "";
    public string Character { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string PartyLeader { get; set; } = "";
    public string IncomingLeader { get; set; } = "";
    public bool World { get; set; }
    public bool Loading { get; set; }
    public bool ClientPresent { get; set; }
    public bool ModuleFailed { get; set; }
    public bool BootFailed { get; set; }
    public bool NativeBusy { get; set; }
    public bool PartyActive { get; set; }
    public bool PartyPaused { get; set; }
    public int ChannelId { get; set; }
    public int WorldId { get; set; }
    // A missing slot must not read as slot 0, which would start a reconnect.
    public int Slot { get; set; } = -1;
    public double ServerPingMs { get; set; }
    public double FrameMs { get; set; }
    public List<PartyMemberSnapshot> PartyMembers { get; set; } = [];
}

internal sealed class PartyMemberSnapshot
{
    public string Name { get; set; } = "";
}

/// <summary>
/// The card's view of one session's connection; the journal keeps it and the worker reports it.
/// </summary>
internal sealed class ConnectionInfo
{
    public bool InWorld { get; set; }
    public string Phase { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime? ConnectedUtc { get; set; }
    public DateTime? DisconnectedUtc { get; set; }
    public string PartyStatus { get; set; } = "";

    public string Display(DateTime utcNow) =>
        InWorld ? "Trong game" + (ConnectedUtc is { } on ? " · " + Span(utcNow - on) : "") :
        DisconnectedUtc is { } off ? "Mất kết nối " + Span(utcNow - off) + (Detail.Length > 0 ? " · " + Detail : "") :
        Detail.Length > 0 ? Detail : Phase;

    internal static string Span(TimeSpan span) =>
        span < TimeSpan.FromMinutes(1) ? $"{Math.Max(0, (int)span.TotalSeconds)} giây" :
        span < TimeSpan.FromHours(1) ? $"{(int)span.TotalMinutes} phút" :
        $"{(int)span.TotalHours} giờ {span.Minutes} phút";
}

internal sealed class ConnectionEvent
{
    public DateTime AtUtc { get; set; }
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// The place to go back to after a disconnection: account, server, channel, character and the party.
/// </summary>
internal sealed class RecoveryCheckpoint
{
    public string Account { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string Character { get; set; } = "";
    public int ChannelId { get; set; }
    public int Slot { get; set; } = -1;
    public string PartyLeader { get; set; } = "";
    public List<string> PartyMembers { get; set; } = [];

    /// <summary>Same account, character and channel.</summary>
    public bool Matches(ConnectionSnapshot state) => Account.Length > 0 && Character.Length > 0 &&
        state.Account == Account && state.Character == Character && state.ChannelId == ChannelId;
}

/// <summary>A party member to invite again, as the leader's pane receives it.</summary>
internal sealed class PartyRestorePeer
{
    public string Name { get; set; } = "";
    public int WorldId { get; set; }
    public string ServerId { get; set; } = "";
    public int ChannelId { get; set; }
    public DateTime? ConnectedUtc { get; set; }
}

internal readonly record struct CharacterEntryState(bool InWorld, string Phase, int ChannelId, string Blocked);

internal static class CharacterEntryIntentController
{
    /// <summary>
    /// True asks for a hard reload: a disconnection out of the world that is not blocked and has no
    /// remembered channel to walk back to.
    /// </summary>
    public static bool ShouldRecover(CharacterEntryState state) =>
        !state.InWorld && state.Phase == "disconnected" && state.ChannelId <= 0 && state.Blocked.Length == 0;
}

/// <summary>
/// One JSON file per profile: the connection info, the recovery checkpoint and the last 200 events.
/// </summary>
internal sealed class ConnectionJournal
{
    private const int MaxEvents = 200;
    private readonly string _path;
    private readonly List<ConnectionEvent> _events = [];

    public ConnectionJournal(string path)
    {
        _path = path;
        try
        {
            if (!File.Exists(path)) return;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            // A new journal belongs to a new session, so the stored info stays in the file only.
            Checkpoint = stored?.Checkpoint ?? new();
            _events.AddRange((stored?.Events ?? []).TakeLast(MaxEvents));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public ConnectionInfo Info { get; } = new();
    public RecoveryCheckpoint Checkpoint { get; set; } = new();
    public IReadOnlyList<ConnectionEvent> Events => _events.ToArray();

    public void Add(string kind, string message, DateTime utc)
    {
        _events.Add(new ConnectionEvent { AtUtc = utc, Kind = kind, Message = message });
        if (_events.Count > MaxEvents) _events.RemoveRange(0, _events.Count - MaxEvents);
    }

    public void Observe(string phase, bool world, string detail, DateTime utc) =>
        Observe(phase, world, detail, utc, 0, 0, out _);

    /// <summary>
    /// Records entering and leaving the world and, out of it, each phase change. Phase changes inside
    /// the world (map loading) are not events.
    /// </summary>
    public void Observe(string phase, bool world, string detail, DateTime utc, double ping, double frame,
        out bool changed)
    {
        changed = world != Info.InWorld || !world && phase != Info.Phase;
        if (world && !Info.InWorld) { Info.ConnectedUtc = utc; Info.DisconnectedUtc = null; }
        else if (!world && Info.InWorld) Info.DisconnectedUtc = utc;
        if (changed)
            Add(world ? "world" : Info.InWorld ? "disconnect" : "phase", detail +
                (ping > 0 ? $" · ping {ping:0} ms" : "") + (frame > 0 ? $" · khung {frame:0.0} ms" : ""), utc);
        Info.InWorld = world;
        Info.Phase = phase;
        Info.Detail = detail;
    }

    public void Stop(DateTime utc)
    {
        Add("stop", Info.InWorld ? "Đã ngừng phiên sau " + ConnectionInfo.Span(utc - (Info.ConnectedUtc ?? utc)) +
            " trong game" : "Đã ngừng phiên", utc);
        Info.InWorld = false;
        Info.Phase = "stopped";
        Info.DisconnectedUtc = null;
        Save();
    }

    public void Clear()
    {
        _events.Clear();
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(
                new Stored { Info = Info, Checkpoint = Checkpoint, Events = _events }));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed class Stored
    {
        public ConnectionInfo? Info { get; set; }
        public RecoveryCheckpoint? Checkpoint { get; set; }
        public List<ConnectionEvent>? Events { get; set; }
    }
}
