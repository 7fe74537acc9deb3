using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// The rendezvous link through which peers exchange offers, answers and candidates, and fetch TURN credentials.
/// </summary>
public interface ISignalingChannel
{
    /// <summary>A message arrived from the rendezvous.</summary>
    event Action<SignalMessage>? MessageReceived;

    /// <summary>Sends a message of <paramref name="type"/> to one peer (or the room when <paramref name="to"/> is null).</summary>
    Task SendAsync(string type, string? to, JsonObject payload, CancellationToken ct);

    /// <summary>Current TURN credentials, or null when none are available.</summary>
    Task<TurnCredentials?> TurnCredentialsAsync(CancellationToken ct);
}
