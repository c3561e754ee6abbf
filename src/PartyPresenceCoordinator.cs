/*
 * Holds one account's presence record for the party coordinator: when it was seen, which server,
 * channel and world it is on, whether it is in the world, and its party, pause and invite flags.
 */
namespace DravaLia;

internal static partial class PartyPresenceCoordinator
{
    private sealed class Presence
    {
        public DateTime AtUtc { get; set; }
        public DateTime? ConnectedUtc { get; set; }
        public string ProfileId { get; set; } = "";
        public string Character { get; set; } = "";
        public string ServerId { get; set; } = "";
        public int ChannelId { get; set; }
        public int WorldId { get; set; }
        public bool InWorld { get; set; }
        public bool PartyActive { get; set; }
        public bool PartyPaused { get; set; }
        public bool HasPendingInvite { get; set; }
    }
}
