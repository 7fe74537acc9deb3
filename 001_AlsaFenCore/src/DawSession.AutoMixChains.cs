using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Locks a whole track away from Auto Mix (no card, no plan move, no rack) or unlocks it; kept with the project.</summary>
    public void SetAutoMixLocked(ulong trackId, bool locked)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.MixLocked == locked) return;
        UpdateTrack(trackId, t => t with { MixLocked = locked }, locked ? "Lock Track for Auto Mix" : "Unlock Track for Auto Mix");
    }

    /// <summary>The roles that have a saved Auto Mix chain of the user's own, sorted.</summary>
    public IReadOnlyList<string> AutoMixRoleChains =>
        Preferences?.AutoMixRoleChains is { } chains ? [.. chains.Keys.Order(StringComparer.Ordinal)] : [];

    /// <summary>
    /// Keeps a track's devices (without its Mix Space device, at most 16) as the user's chain for a
    /// role — the track's own role when none is named — for Apply All in every project; returns how
    /// many devices were kept.
    /// </summary>
    public int SaveAutoMixRoleChain(ulong trackId, string? role = null)
    {
        var settings = Preferences ?? throw new InvalidOperationException("Saved chains need the workspace settings.");
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        string id = role ?? track.MixRole ?? (MixSpaceRoleOf(trackId) is { } detected ? AutoMixRoles.Id(detected) : null)
            ?? throw new ArgumentException("The track has no role yet: name one.");
        if (!AutoMixRoles.TryParse(id, out var parsed))
            throw new ArgumentException($"Unknown role '{id}': {string.Join(", ", AutoMixRoles.All.Select(AutoMixRoles.Id))}.");
        var mixSpace = MixSpaceDevice(trackId)?.Id;
        var devices = track.Devices.Where(d => d.Id != mixSpace).Take(16)
            .Select(d => new AutoMixSavedDevice(d.Type, d.Name,
                DeviceParameters(trackId, d.Id).ToDictionary(p => p.Id, p => GetDeviceParam(trackId, d.Id, p.Id))))
            .ToList();
        if (devices.Count == 0) throw new ArgumentException("The track has no devices to keep.");
        (settings.AutoMixRoleChains ??= [])[AutoMixRoles.Id(parsed)] = devices;
        return devices.Count;
    }

    /// <summary>Forgets the user's chain for a role; Apply All goes back to its own rack for it.</summary>
    public void DeleteAutoMixRoleChain(string role)
    {
        if (Preferences?.AutoMixRoleChains is not { } chains || !chains.Remove(role))
            throw new ArgumentException($"No saved chain for '{role}'.");
    }
}
