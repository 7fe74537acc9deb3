/*
 * Immutable records carrying a license challenge and the token set issued for a device.
 */
namespace AlsaFen.Core.Licensing;

public sealed record LicenseChallenge(string ChallengeId, string DeviceSecret, int ExpiresIn, string Email);

public sealed record LicenseTokens(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    string UserId,
    string DeviceId);
