/*
 * Declares the state of a pad audition: the original values, the candidate paths and an index.
 */
namespace AlsaFen.Core;

public sealed partial class DawSession
{
    private sealed partial record PadAuditionRun
    {
        public string Original { get; init; }
        public string OriginalSynth { get; init; }
        public IReadOnlyList<string> Paths { get; init; }
        public int Index { get; init; }
    }
}
