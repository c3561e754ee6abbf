using System.Runtime.InteropServices;
using System.Text.Json;

namespace DravaLia;

/// <summary>
/// Each worker process holds one pane, so panes meet through files: every refresh writes this pane's
/// presence to a shared folder and reads the others'. A remembered leader invites the members it finds
/// back in the world; a member accepts the invite of its remembered leader.
/// </summary>
internal static partial class PartyPresenceCoordinator
{
    private static readonly Dictionary<string, DateTime> NextInviteUtc = new();

    private static string Folder => Path.Combine(ProfileStore.Root, "diagnostics", "party-presence");

    internal static async Task RefreshAsync(SessionPane pane)
    {
        var now = DateTime.UtcNow;
        var state = pane.LiveConnection;
        var self = new Presence
        {
            AtUtc = now, ConnectedUtc = pane.Connection.ConnectedUtc, ProfileId = pane.Profile.Id,
            Character = state.Character, ServerId = state.ServerId, ChannelId = state.ChannelId,
            WorldId = state.WorldId, InWorld = pane.IsStarted && pane.Connection.InWorld && !state.Loading,
            PartyActive = state.PartyActive, PartyPaused = state.PartyPaused,
            HasPendingInvite = state.IncomingLeader.Length > 0,
        };
        List<Presence> others;
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, self.ProfileId + ".json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(self));
            File.Move(path + ".tmp", path, true);
            others = ReadOthers(self.ProfileId, now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        if (!pane.Profile.AutoRestoreParty || !self.InWorld || state.PartyPaused) return;
        try
        {
            await pane.AcceptRememberedPartyAsync();
            await InviteMembersAsync(pane, state, others, now);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Presences older than 10 s belong to stopped sessions and are left out.
    /// </summary>
    private static List<Presence> ReadOthers(string ownId, DateTime now)
    {
        var list = new List<Presence>();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            if (Path.GetFileNameWithoutExtension(file) == ownId) continue;
            try
            {
                if (JsonSerializer.Deserialize<Presence>(File.ReadAllText(file)) is { } p &&
                    now - p.AtUtc < TimeSpan.FromSeconds(10)) list.Add(p);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return list;
    }

    /// <summary>
    /// Only the remembered leader invites, while it leads or has no party, and not when a preference
    /// names another leader profile. A member is invited when it is back in the world on the same server
    /// and channel, out of a party, with no invite waiting, 8 s to 5 min after entering; each pair at
    /// most every 45 s.
    /// </summary>
    private static async Task InviteMembersAsync(SessionPane pane, ConnectionSnapshot state,
        List<Presence> others, DateTime now)
    {
        var saved = pane.LastRecovery;
        if (saved.PartyLeader != state.Character || !saved.Matches(state) ||
            state.PartyActive && state.PartyLeader != state.Character) return;
        var preference = PartyRestorePreference.Load();
        if (preference is not null && preference.LeaderProfileId != pane.Profile.Id) return;
        foreach (var peer in others)
        {
            if (!peer.InWorld || peer.PartyActive || peer.PartyPaused || peer.HasPendingInvite ||
                peer.ServerId != state.ServerId || peer.ChannelId != state.ChannelId ||
                peer.Character == state.Character || !saved.PartyMembers.Contains(peer.Character) ||
                state.PartyMembers.Any(m => m.Name == peer.Character) ||
                peer.ConnectedUtc is not { } entered || now - entered < TimeSpan.FromSeconds(8) ||
                now - entered > TimeSpan.FromMinutes(5)) continue;
            var key = pane.Profile.Id + ":" + peer.ProfileId;
            if (NextInviteUtc.TryGetValue(key, out var next) && now < next) continue;
            NextInviteUtc[key] = now.AddSeconds(45);
            await pane.InviteRememberedPartyAsync(new PartyRestorePeer
            {
                Name = peer.Character, WorldId = peer.WorldId, ServerId = peer.ServerId,
                ChannelId = peer.ChannelId, ConnectedUtc = peer.ConnectedUtc,
            });
        }
    }
}
