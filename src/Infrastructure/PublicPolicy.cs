using System.Net;
using System.Net.Sockets;

namespace MelreRix.Infrastructure;

/// <summary>
/// 公网地址策略：抓取由消息内容（如 OCR 读出的网址）指定的地址前，判断解析出的 IP 是否为公网地址。
/// </summary>
public static class PublicPolicy
{
    /// <summary>
    /// IPv4 ranges that are not public: this network, private, shared (CGNAT), loopback,
    /// link-local, IETF protocol, documentation, 6to4 relay, benchmarking, multicast and reserved
    /// (which includes the broadcast address).
    /// </summary>
    private static readonly (uint Net, int Bits)[] BlockedV4 =
    {
        (0x00000000, 8), (0x0A000000, 8), (0x64400000, 10), (0x7F000000, 8),
        (0xA9FE0000, 16), (0xAC100000, 12), (0xC0000000, 24), (0xC0000200, 24),
        (0xC0586300, 24), (0xC0A80000, 16), (0xC6120000, 15), (0xC6336400, 24),
        (0xCB007100, 24), (0xE0000000, 4), (0xF0000000, 4),
    };

    /// <summary>是否允许连接该地址（仅公网单播地址返回 true）</summary>
    public static bool IsAllowed(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            uint ip = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
            return !BlockedV4.Any(r => (ip >> (32 - r.Bits)) == (r.Net >> (32 - r.Bits)));
        }
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return false;

        var v6 = address.GetAddressBytes();
        // Only global unicast (2000::/3) is public. Teredo (2001::/32) and 6to4 (2002::/16) carry
        // an IPv4 address that could be private, and 2001:db8::/32 is for documentation, so those
        // are refused as unsupported.
        if ((v6[0] & 0xE0) != 0x20) return false;
        if (v6[0] == 0x20 && v6[1] == 0x01 && v6[2] == 0x00 && v6[3] == 0x00) return false;
        if (v6[0] == 0x20 && v6[1] == 0x01 && v6[2] == 0x0D && v6[3] == 0xB8) return false;
        if (v6[0] == 0x20 && v6[1] == 0x02) return false;
        return true;
    }
}
