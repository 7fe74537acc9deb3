/*
 * Flattens a StrataScene's sixteen settings into parameter id and value pairs. Each id is the
 * given prefix plus a fixed suffix, so prefix "pad" yields ids such as "pad_partials" and
 * "pad_space".
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
	private sealed partial record StrataScene
	{
		public IEnumerable<(string Param, double Value)> Values(string s) =>
		[
			(s + "_partials", Partials), (s + "_cloud", Cloud), (s + "_res", Res),    (s + "_unison", Unison),
			(s + "_bright", Bright),     (s + "_stretch", Stretch), (s + "_inharm", Inharm), (s + "_shape", Shape),
			(s + "_motion", Motion),     (s + "_density", Density), (s + "_size", Size),    (s + "_scatter", Scatter),
			(s + "_ring", Ring),         (s + "_detune", Detune),   (s + "_cutoff", Cutoff), (s + "_space", Space)
		];
	}
}
