using System.Text.Json.Nodes;

namespace AlsaFen.Core.External;

/// <summary>An OSC message: its address and arguments.</summary>
internal sealed record OscMessage(string Address, IReadOnlyList<JsonNode?> Arguments);
