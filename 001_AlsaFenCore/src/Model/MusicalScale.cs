namespace AlsaFen.Core.Model;

/// <summary>
/// The pitch sets behind <see cref="MusicalScaleKind"/>: which semitones above the root each scale
/// keeps, membership, snapping and stepping by scale degrees within the MIDI range 0..127.
/// </summary>
public static class MusicalScale
{
    private static readonly int[] Chromatic = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];

    /// <summary>The scale's semitones above the root, ascending within one octave.</summary>
    public static int[] Degrees(MusicalScaleKind kind) => kind switch
    {
        MusicalScaleKind.Major => [0, 2, 4, 5, 7, 9, 11],
        MusicalScaleKind.Minor => [0, 2, 3, 5, 7, 8, 10],
        MusicalScaleKind.MajorPentatonic => [0, 2, 4, 7, 9],
        MusicalScaleKind.MinorPentatonic => [0, 3, 5, 7, 10],
        MusicalScaleKind.Dorian => [0, 2, 3, 5, 7, 9, 10],
        MusicalScaleKind.Phrygian => [0, 1, 3, 5, 7, 8, 10],
        MusicalScaleKind.Lydian => [0, 2, 4, 6, 7, 9, 11],
        MusicalScaleKind.Mixolydian => [0, 2, 4, 5, 7, 9, 10],
        MusicalScaleKind.Locrian => [0, 1, 3, 5, 6, 8, 10],
        MusicalScaleKind.HarmonicMinor => [0, 2, 3, 5, 7, 8, 11],
        MusicalScaleKind.MelodicMinor => [0, 2, 3, 5, 7, 9, 11],
        MusicalScaleKind.Blues => [0, 3, 5, 6, 7, 10],
        _ => Chromatic,
    };

    /// <summary>Whether a pitch belongs to the scale on <paramref name="root"/> (a pitch class; any
    /// octave of it works).</summary>
    public static bool Contains(int pitch, int root, MusicalScaleKind kind) =>
        Array.IndexOf(Degrees(kind), ((pitch - root) % 12 + 12) % 12) >= 0;

    /// <summary>The nearest scale pitch within 0..127; of two equally near, the lower one.</summary>
    public static int Snap(int pitch, int root, MusicalScaleKind kind)
    {
        for (int d = 0; d <= 12; d++)
        {
            if (pitch - d is >= 0 and <= 127 && Contains(pitch - d, root, kind)) return pitch - d;
            if (pitch + d is >= 0 and <= 127 && Contains(pitch + d, root, kind)) return pitch + d;
        }
        return Math.Clamp(pitch, 0, 127);
    }

    /// <summary>The pitch <paramref name="degrees"/> scale steps up (or down, when negative): each
    /// step goes to the next scale pitch in that direction. Null when that leaves 0..127.</summary>
    public static int? Step(int pitch, int degrees, int root, MusicalScaleKind kind)
    {
        int direction = Math.Sign(degrees), p = pitch;
        for (int step = 0; step < Math.Abs(degrees); step++)
        {
            do
            {
                p += direction;
                if (p is < 0 or > 127) return null;
            }
            while (!Contains(p, root, kind));
        }
        return p is >= 0 and <= 127 ? p : null;
    }

    /// <summary>Reads a scale by its name as saved (<c>HarmonicMinor</c>), case and spaces ignored,
    /// so a display name (<c>Harmonic Minor</c>) reads back too.</summary>
    public static bool TryParse(string? text, out MusicalScaleKind kind)
    {
        kind = MusicalScaleKind.Chromatic;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string name = text.Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        return Enum.TryParse(name, ignoreCase: true, out kind) && Enum.IsDefined(kind)
            && !int.TryParse(name, out _);
    }

    /// <summary>The scale's name for people: the enum name with its words spaced
    /// (<c>Major Pentatonic</c>).</summary>
    public static string DisplayName(MusicalScaleKind kind) =>
        string.Concat(kind.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
