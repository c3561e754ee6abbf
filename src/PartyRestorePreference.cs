/*
 * Reads a saved party layout (leader, server, channel and member names) from a small JSON file
 * under the profile root, and copies it into a recovery checkpoint while the live connection still
 * fits it. Load returns only preferences that pass Valid, and Matches checks Valid again, so Apply
 * acts only on a well-formed layout.
 */
using System.Text.Json;

namespace DravaLia;

internal sealed class PartyRestorePreference
{
    public int Schema { get; set; }
    public string LeaderProfileId { get; set; } = "";
    public string LeaderName { get; set; } = "";
    public string ServerId { get; set; } = "";
    public int ChannelId { get; set; }
    public List<string> Members { get; set; } = [];

    internal static PartyRestorePreference? Load()
    {
        try
        {
            var path = Path.Combine(ProfileStore.Root, "party-restore-preference.json");
            // A missing file, or one larger than 8192 bytes, yields null before any reading or
            // parsing.
            if (!File.Exists(path) || new FileInfo(path).Length > 8192) return null;
            var value = JsonSerializer.Deserialize<PartyRestorePreference>(File.ReadAllText(path));
            // A JSON null literal deserializes to null, and that case and a failed Valid check
            // both give null.
            return value?.Valid == true ? value : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Schema must be 1 and the leader id a 32-digit hex Guid without dashes, e.g. 2 to 8 non-empty
    /// names of up to 80 characters, all distinct by ordinal comparison, one of which is the
    /// leader's name.
    /// </summary>
    internal bool Valid => Schema == 1 &&
        Guid.TryParseExact(LeaderProfileId, "N", out _) &&
        LeaderName is { Length: > 0 and <= 80 } && ServerId is { Length: > 0 and <= 80 } &&
        ChannelId is > 0 and <= 65535 && Members is { Count: >= 2 and <= 8 } &&
        Members.All(name => name is { Length: > 0 and <= 80 }) &&
        Members.Distinct(StringComparer.Ordinal).Count() == Members.Count &&
        Members.Contains(LeaderName);

    /// <summary>
    /// With no active party only server, channel, world and the character's own membership are
    /// checked. With an active party the leader must match and every current member must be in the
    /// saved list, though saved members may be missing.
    /// </summary>
    internal bool Matches(ConnectionSnapshot state) => Valid && state.World && !state.PartyPaused &&
        state.ServerId == ServerId && state.ChannelId == ChannelId && Members.Contains(state.Character) &&
        (!state.PartyActive || state.PartyLeader == LeaderName && state.PartyMembers.All(m => Members.Contains(m.Name)));

    internal void Apply(RecoveryCheckpoint checkpoint, ConnectionSnapshot state)
    {
        // A checkpoint whose state no longer matches is left unchanged; on a match it gets its own
        // copy of the member list.
        if (!Matches(state)) return;
        checkpoint.PartyLeader = LeaderName;
        checkpoint.PartyMembers = Members.ToList();
    }
}
