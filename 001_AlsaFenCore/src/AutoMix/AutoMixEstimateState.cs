using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// What an estimate of the mix was taken against: the estimated listening, the project
/// generation it was made in, and the token that cancels it.
/// </summary>
internal struct AutoMixEstimateState
{
    public AutoMixListening estimated;
    public long generation;
    public CancellationToken token;
}

/// <summary>
/// The running state of a fingerprint walk over tracks: the project, the parts gathered so far
/// and the tracks already visited.
/// </summary>
internal struct FingerprintState
{
    public Project project;
    public List<object> parts;
    public HashSet<ulong> seen;
}
