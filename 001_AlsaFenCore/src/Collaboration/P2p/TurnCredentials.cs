namespace AlsaFen.Core.Collaboration.P2p;



/// <summary>TURN credentials for the listed servers, valid until <see cref="ExpiresAt"/>.</summary>
public sealed record TurnCredentials(IReadOnlyList<string> Urls, string Username, string Credential, DateTimeOffset ExpiresAt);
