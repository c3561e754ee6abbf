/*
 * Keeps one normalized exit IP and label per session id in memory; TryReserve records or replaces
 * a session's entry and Release drops it.
 */
using System.Net;

namespace DravaLia;

internal sealed class ExitIpRegistry
{
    private readonly Dictionary<string, (string Ip, string Label)> _leases = new();

    internal static string Normalize(string raw)
    {
        if (!IPAddress.TryParse(raw.Trim(), out var address))
            throw new FormatException("Phản hồi không phải IP hợp lệ.");
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return address.ToString();
    }

    internal bool TryReserve(string id, string label, string raw, out string conflict)
    {
        var ip = Normalize(raw);
        conflict = "";
        _leases[id] = (ip, label);
        return true;
    }

    internal void Release(string id) => _leases.Remove(id);
}
