// THROWAWAY placeholders so the tree compiles while the real types are written. Each owner deletes its block.
using Microsoft.Web.WebView2.Core;
namespace DravaLia;

// ---- connection model (issue 7) ----
internal sealed class PartyMemberSnapshot { public string Name { get; set; } = ""; }
internal sealed class ConnectionSnapshot
{
    public string Phase { get; set; } = ""; public string Signal { get; set; } = ""; public string ModuleAsset { get; set; } = "";
    public string Paused { get; set; } = ""; public string Error { get; set; } = ""; public string NativeTarget { get; set; } = "";
    public string Account { get; set; } = ""; public string Character { get; set; } = ""; public string ServerId { get; set; } = "";
    public string PartyLeader { get; set; } = ""; public string IncomingLeader { get; set; } = "";
    public bool World { get; set; } public bool Loading { get; set; } public bool ClientPresent { get; set; } public bool ModuleFailed { get; set; }
    public bool BootFailed { get; set; } public bool NativeBusy { get; set; } public bool PartyActive { get; set; } public bool PartyPaused { get; set; }
    public int ChannelId { get; set; } public int WorldId { get; set; } public int Slot { get; set; } = -1;
    public double ServerPingMs { get; set; } public double FrameMs { get; set; }
    public bool InWorld => World;
    public List<PartyMemberSnapshot> PartyMembers { get; set; } = [];
}
internal sealed class ConnectionInfo
{
    public bool InWorld { get; set; } public string Phase { get; set; } = ""; public string Detail { get; set; } = "";
    public DateTime? ConnectedUtc { get; set; } public DateTime? DisconnectedUtc { get; set; } public string PartyStatus { get; set; } = "";
    public string Display(DateTime utcNow) => throw new NotImplementedException("issue 7");
}
internal sealed class ConnectionEvent { }
internal sealed class ConnectionJournal
{
    public ConnectionJournal(string path) { }
    public ConnectionInfo Info { get; } = new();
    public RecoveryCheckpoint Checkpoint { get; set; } = new();
    public IReadOnlyList<ConnectionEvent> Events => [];
    public void Add(string kind, string message, DateTime utc) { }
    public void Observe(string phase, bool world, string detail, DateTime utc) { }
    public void Observe(string phase, bool world, string detail, DateTime utc, double ping, double frame, out bool changed) { changed = false; }
    public void Save() { } public void Clear() { } public void Stop(DateTime utc) { }
}
internal sealed class RecoveryCheckpoint
{
    public string Account { get; set; } = ""; public string ServerId { get; set; } = ""; public string Character { get; set; } = "";
    public int ChannelId { get; set; } public int Slot { get; set; } = -1; public string PartyLeader { get; set; } = "";
    public List<string> PartyMembers { get; set; } = [];
    public bool Matches(ConnectionSnapshot s) => throw new NotImplementedException("issue 7");
}
internal sealed class PartyRestorePeer
{
    public string Name { get; set; } = ""; public int WorldId { get; set; } public string ServerId { get; set; } = "";
    public int ChannelId { get; set; } public DateTime? ConnectedUtc { get; set; }
}
internal readonly record struct CharacterEntryState(bool InWorld, string Phase, int ChannelId, string Blocked);
internal static class CharacterEntryIntentController { public static bool ShouldRecover(CharacterEntryState state) => throw new NotImplementedException("issue 7"); }
internal sealed class ConnectionHistoryDialog : Form
{
    public ConnectionHistoryDialog(string account, Func<ConnectionInfo> info, Func<IReadOnlyList<ConnectionEvent>> events, Action clear) => throw new NotImplementedException("issue 7");
}
internal sealed class GameLoginDialog : Form
{
    public GameLoginDialog(AccountProfile profile) => throw new NotImplementedException("issue 7");
    public bool ClearSavedPassword { get; } public bool RememberGameLogin { get; } public bool AutoReconnect { get; } public bool AutoRestoreParty { get; }
    public string GameUsername { get; } = ""; public string GamePassword { get; } = "";
}
internal static partial class PartyPresenceCoordinator { internal static Task RefreshAsync(SessionPane pane) => throw new NotImplementedException("issue 7"); }

// ---- accounts (issue 5) ----
public sealed class QuickTradeRules { }
internal static class QuickTradePreferenceStore { internal static void Apply(AccountProfile profile) { } }
internal static class GameCredentialStore
{
    internal static string Load(AccountProfile p) => ""; internal static void Save(AccountProfile p) { } internal static void Delete(AccountProfile p) { }
}
internal static class ProxySecretStore
{
    internal static string Load(AccountProfile p) => ""; internal static void Save(AccountProfile p) { } internal static void Delete(AccountProfile p) { }
}
internal sealed class ProxyDialog : Form
{
    public ProxyDialog(string label, AccountProfile? existing) => throw new NotImplementedException("issue 5");
    public AccountProfile? Result { get; }
}
internal sealed class AccountImportDialog : Form
{
    public AccountImportDialog(IEnumerable<AccountProfile> existing) => throw new NotImplementedException("issue 5");
    public List<AccountProfile>? Result { get; }
}
internal sealed class AccountImportPlan { public List<AccountProfile> NewProfiles { get; } = []; public List<string> ExistingAccounts { get; } = []; }
internal static class AccountImport { internal static AccountImportPlan CreatePlan(List<AccountProfile> imported, AccountProfile[] existing) => throw new NotImplementedException("issue 5"); }

// ---- performance (issue 10) ----
internal static class FarmComparison { internal static string CreateReport(string account) => throw new NotImplementedException("issue 10"); }
internal sealed class BrowserCpuLimiter : IDisposable
{
    internal static BrowserCpuLimiter ForDedicatedWorker() => new();
    internal void Apply(IEnumerable<int> processIds, int percent) => throw new NotImplementedException("issue 10");
    internal void SetWorkerRate(int percent) => throw new NotImplementedException("issue 10");
    internal void Disable() { }
    internal int ReadAppliedPercent() => throw new NotImplementedException("issue 10");
    internal int AppliedPercent => 0;
    internal uint ActiveProcessCount => 0;
    internal void SetWorkingSetBudget(bool enabled) { }
    internal int[] ProcessIds() => [];
    public void Dispose() { }
}
internal static class NativeMethods { internal static void SetCloak(IntPtr window, bool cloaked) { } }
