namespace AlsaFen.Core.Modular;

/// <summary>What a complete device is made of, sorted the way a synthesizer catalog is sorted. Separate from
/// <see cref="ModularCategory"/>, which grades the operators: a patch of filters and LFOs is not "Filter", and
/// the same operator parts make a lead, a pad and a texture depending on the patch around them. Persisted by
/// name, so a file that never recorded one loads as <see cref="Lead"/>.</summary>
public enum ModularPatchCategory
{
    /// <summary>
    /// The first member is the default when a file records no category, so Lead must stay first.
    /// </summary>
    Lead, Bass, Pad, Pluck, Keys, Bell, Texture, Drone, Fx,
}
