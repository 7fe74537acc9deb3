using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>
    /// The FM synth's current algorithm read from its topology (the one the algorithm diagram
    /// draws): which operators are outputs, which the algorithm pins as outputs, and which it
    /// leaves unused.
    /// </summary>
    private sealed class FmAlgorithm
    {
        private readonly int[] _modulators;
        private readonly int _carriers;

        private FmAlgorithm(int algorithm) =>
            (_modulators, _carriers) = FmAlgorithmDisplay.Topologies[Math.Clamp(algorithm, 0, FmAlgorithmDisplay.Topologies.Length - 1)];

        /// <summary>The device's algorithm, rounded and clamped into the topology table.</summary>
        public static FmAlgorithm Of(DeviceBoxViewModel box) => new((int)Math.Round(box.Param("algorithm")?.Value ?? 0));

        /// <summary>One operator's place in the algorithm.</summary>
        public readonly record struct OperatorContext(bool IsCarrier, bool Pinned);

        private bool IsCarrier(int op) => (_carriers >> op & 1) == 1;

        // Whether the operator feeds any other operator.
        private bool Modulates(int op) => _modulators.Any(m => (m >> op & 1) != 0);

        /// <summary>
        /// A carrier is an output; it is pinned when it feeds no other operator, so the algorithm
        /// keeps it an output whatever its mode.
        /// </summary>
        public OperatorContext Context(int op) => new(IsCarrier(op), IsCarrier(op) && !Modulates(op));

        /// <summary>The operators the algorithm leaves unused: neither an output nor feeding one.</summary>
        public IEnumerable<int> Excluded() => Enumerable.Range(0, 4).Where(op => !IsCarrier(op) && !Modulates(op));
    }
}
