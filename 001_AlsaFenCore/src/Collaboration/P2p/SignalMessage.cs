using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// One message over the rendezvous socket.
/// </summary>
/// <param name="Type">The message type.</param>
/// <param name="From">Who sent it, filled in by the rendezvous.</param>
/// <param name="Role">The sender's role.</param>
/// <param name="Payload">Type-specific content.</param>
/// <param name="Peers">Relayed peer list.</param>
public sealed record SignalMessage(
    string Type,
    string From,
    string Role,
    JsonNode Payload,
    IReadOnlyList<string>? Peers = null);
