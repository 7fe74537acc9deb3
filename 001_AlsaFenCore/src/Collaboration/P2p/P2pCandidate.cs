using System.Net;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>One way to reach the peer: a local interface, the address as the
/// provider sees it, or a relayed address.</summary>
public sealed record P2pCandidate(string Type, IPEndPoint Endpoint)
{
    /// <summary>
    /// The address is written as "a.b.c.d:port", which is the form Parse reads back.
    /// </summary>
    public JsonObject ToJson() => new() { ["t"] = Type, ["a"] = Endpoint.ToString() };

    /// <summary>
    /// The node comes from the peer, so every field is checked and anything malformed yields null
    /// instead of throwing. Only host, srflx or relay types are accepted. The text is capped at 64
    /// characters and must parse as IPv4 with a port from 1 to 65535. The any address, broadcast,
    /// 0.x.x.x and first octets 224 and above (multicast and reserved) are all refused. Loopback is
    /// accepted only when the host allows it.
    /// </summary>
    public static P2pCandidate? Parse(JsonNode node, bool allowLoopback)
        => node is JsonObject o && o["t"] is JsonValue t && t.TryGetValue(out string? type)
           && type is "host" or "srflx" or "relay"
           && o["a"] is JsonValue a && a.TryGetValue(out string? text)
           && text.Length <= 64 && IPEndPoint.TryParse(text, out var endpoint)
           && endpoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
           && endpoint.Port is > 0 and <= 65535
           && endpoint.Address is { } address
           && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast)
           && address.GetAddressBytes()[0] < 224 && address.GetAddressBytes()[0] != 0
           && (allowLoopback || !IPAddress.IsLoopback(address))
        ? new P2pCandidate(type, endpoint) : null;
}

/// <summary>Session tuning.</summary>
public sealed record P2pOptions
{
    /// <summary>Accept loopback candidates. Two collaborations on one machine
    /// are a legitimate case but also a loopback-abuse surface, so it is a
    /// decision the host makes with the underlying socket in hand.</summary>
    public bool AllowLoopback { get; init; } = false;
    /// <summary>Skip hole punching and go straight to the relay. For tests
    /// and for networks known to drop direct UDP.</summary>
    public bool RelayOnly { get; init; } = false;
    /// <summary>How long to establish before giving up on the peer.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Silence after which a connected peer is considered gone.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>Ping interval.</summary>
    public TimeSpan Keepalive { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>How long to keep trying direct paths once the relay works.</summary>
    public TimeSpan RelayGrace { get; init; } = TimeSpan.FromMilliseconds(2500);
    /// <summary>Interval of the upgrade probes sent after the relay works.</summary>
    public TimeSpan ProbeInterval { get; init; } = TimeSpan.FromMilliseconds(100);
}
