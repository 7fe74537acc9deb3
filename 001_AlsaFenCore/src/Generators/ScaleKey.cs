using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Tonal reference of the wand: a root and a scale kind. Scale indices run across octaves
/// (FloorDiv), so Index, Pitch and Shift work in every octave.
/// </summary>
internal readonly record struct ScaleKey(int Root, MusicalScaleKind Kind)
{
	private int[] Deg => MusicalScale.Degrees(Kind);

	public int Count => Deg.Length;

	public int Index(int pitch, out int offset)
	{
		var d = Deg;
		var rel = pitch - Root;
		var oct = MagicWand.FloorDiv(rel, 12);
		var @in = rel - oct * 12;

		// Find the highest degree not above the pitch class; degree 0 is the fallback, so offset
		// is never negative when the first degree is 0.
		var lo = d.Length - 1;
		while (lo > 0 && d[lo] > @in) lo--;
		offset = @in - d[lo];
		// Global index: e.g. a seven-degree scale, pitch Root-1 gives oct -1, in 11, index -7+6 =
		// -1.
		return oct * d.Length + lo;
	}

	public int Index(int pitch) => Index(pitch, out _);

	/// <summary>Pitch at a given scale index, plus an optional offset (accidental).</summary>
	public int Pitch(int index, int offset = 0)
	{
		var d = Deg;
		var oct = MagicWand.FloorDiv(index, d.Length);
		// Index minus oct*Length is always 0..Length-1 thanks to FloorDiv, so negative indices
		// reach lower octaves.
		return Root + oct * 12 + d[index - oct * d.Length] + offset;
	}

	public bool Contains(int pitch) => MusicalScale.Contains(pitch, Root, Kind);

	public int Snap(int pitch) => MusicalScale.Snap(pitch, Root, Kind);

	/// <summary>The pitch <paramref name="steps"/> degrees above/below, preserving the accidental.</summary>
	public int Shift(int pitch, int steps)
	{
		// Shifting keeps the accidental offset, so a chromatic note stays chromatic at its new
		// degree.
		var i = Index(pitch, out var off);
		return Pitch(i + steps, off);
	}

	/// <summary>Stable degree: tonic, fifth or the scale's third.</summary>
	public bool Stable(int pitch)
	{
		var rel = MagicWand.Mod12(pitch - Root);
		// Major-type third when the scale has 4 but not 3 semitones; otherwise the minor third is
		// taken, even if absent.
		var third = Deg.Contains(4) && !Deg.Contains(3) ? 4 : 3;
		return rel is 0 or 7 || rel == third;
	}
}
