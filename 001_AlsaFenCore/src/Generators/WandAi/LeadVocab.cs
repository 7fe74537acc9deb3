namespace AlsaFen.Core.Generators.WandAi;

/// <summary>The lead layer's vocabulary - ONE source for training
/// (released/dev/WandAiTrain lead-data.py), the committed lead model, and the
/// app (lead-vocab.json, GetTokenNames/style_tokens.json pattern; a change
/// regenerates the file and bumps LeadEngine.ModelVersion). A melodic token is
/// rel - the BASS's rel + ScaleMask (mode-matched override at inference,
/// in-scale by construction); C = [section 8, bars_to_end 5,
/// bar_in_phrase 8, mode 6, bass_rel pc 12, energy 1, fill 1, lead_track 1].</summary>
public static class LeadVocab
{
   public const int Steps = GrooveVocab.Steps, Rest = 0, Tie = 1, RelMin = -12, RelMax = 24;
   /// <summary>
   /// 37 rels span two octaves below and up to 24 above the reference. The 2 added tokens are Rest
   /// and Tie.
   /// </summary>
   public const int NRel = RelMax - RelMin + 1;   // 37
   public const int NStep = NRel + 2;             // 39
   public const int Bar = NStep, Pad = NStep + 1, VocabIn = NStep + 2;   // 39, 40, 41
   /// <summary>
   /// Melodic tokens start after Rest (0) and Tie (1), so rel -12 is token 2 and rel 24 is token
   /// 38.
   /// </summary>
   const int S = 2;   // melodic token = rel - RelMin + 2

   public static readonly string[] Sections = GrooveVocab.Sections;
   public static readonly string[] Modes = ["phrygian", "minor", "harmonic minor", "phrygian dominant", "dorian", "major"];
   /// <summary>
   /// Block widths are 8, 5, 8, 6, 12, 1, 1 and 1. Unlike the groove C, there is no next-section
   /// block, and bass rel is folded to a pitch class.
   /// </summary>
   public const int OffSection = 0, OffToEnd = 8, OffPhrase = 13, OffMode = 21, OffBass = 27,
      OffEnergy = 39, OffFill = 40, OffLead = 41, CondDim = 42;

   /// <summary>A pitch's step token, rel-REFERENCED (the bass's octave scheme:
   /// the melody's median PITCH CLASS snaps to the bass root's octave). OOR
   /// pitches clamp to the [-12, 24] span's ends, which always sit IN the mask.</summary>
   public static int NoteToken(int pitch, int reference) =>
      S + Math.Clamp(pitch - reference, RelMin, RelMax) - RelMin;

   /// <summary>
   /// Rest, Tie, BAR, PAD and anything out of range give null.
   /// </summary>
   public static int? Rel(int token) => token is >= S and < NStep ? token - S + RelMin : null;

   /// <summary>The rel reference: the melody's median pitch CLASS snapped to
   /// the bass root's octave (median C w/ root 36 -> reference 36; child code
   /// mirrors this). Generator.cs owns the nearest-PC OFFSET convention
   /// (bass.rel -7..6); the lead grid's rel is exactly the melody's pitch -
   /// this reference, clamped to [-12, 24].</summary>
   public static int Reference(int tonicPc, IEnumerable<int> pitches)
   {
      var n = pitches.Order().ToList();
      // With no pitches the median falls back to 60. An even count averages the two middle
      // pitches, so the median may end in .5.
      double med = n.Count == 0 ? 60 : n.Count % 2 == 1 ? n[n.Count / 2]
         : (n[n.Count / 2 - 1] + n[n.Count / 2]) / 2.0;
      // This snaps to the octave copy of the tonic nearest the median. With tonicPc 0 and median
      // 60 the result is 60. When the median is exactly 6 semitones away, ToEven picks the even
      // octave multiple.
      return tonicPc + 12 * (int)Math.Round((med - tonicPc) / 12d, MidpointRounding.ToEven);
   }

   public static float[] Cond(string section, int barsToEnd, int barInPhrase, double energy,
      string? mode, int? bassRel, bool fill, bool lead)
   {
      var c = new float[CondDim];
      var si = Array.IndexOf(Sections, section);
      if (si >= 0) c[OffSection + si] = 1;
      c[OffToEnd + Math.Clamp(barsToEnd, 0, 4)] = 1;
      c[OffPhrase + ((barInPhrase % 8) + 8) % 8] = 1;
      if (mode is not null)
      {
         var mi = Array.IndexOf(Modes, mode);
         if (mi >= 0) c[OffMode + mi] = 1;
      }
      if (bassRel is { } br)
         c[OffBass + ((br % 12) + 12) % 12] = 1;
      c[OffEnergy] = (float)Math.Clamp(energy, 0, 1);
      c[OffFill] = fill ? 1 : 0;
      c[OffLead] = lead ? 1 : 0;
      return c;
   }

   /// <summary>The scale mask over a 37-token grid (tokens 0/1 false): a
   /// melodic rel is allowed iff its PITCH CLASS is in the mode's scale
   /// (degrees arrive normalised 0..11) - the relative sibling mode's
   /// entirely-different set on a major step is excluded. Empty degrees = an
   /// all-false mask (nothing excluded).</summary>
   public static bool[] OutOfScale(IReadOnlyCollection<int> degrees)
   {
      var m = new bool[NStep];
      // With no degrees no token is masked, including the melodic ones.
      if (degrees.Count == 0) return m;
      var pcs = degrees.Select(d => ((d % 12) + 12) % 12).ToHashSet();
      for (int tok = S; tok < NStep; tok++)
         m[tok] = !pcs.Contains((((Rel(tok)!.Value) % 12) + 12) % 12);
      return m;
   }

   /// <summary>Decodes one bar's step tokens into per-step pitch or rest/tie
   /// (carried = the previous bar's trailing note for a leading tie).</summary>
   public static (int Kind, int? Pitch)[] DecodeBar(ReadOnlySpan<int> tokens, int reference, int? carried = null)
   {
      var steps = new (int, int?)[tokens.Length];
      // Kind codes are 0 for rest, 1 for a new note and 2 for a tie holding the previous pitch.
      int? held = carried;
      for (int s = 0; s < tokens.Length; s++)
      {
         var tok = tokens[s];
         if (tok == Rest)
         {
            steps[s] = (0, null);
            // A rest ends the held note, so a tie after it becomes a rest instead of resuming the
            // older pitch.
            held = null;
         }
         else if (tok == Tie)
            steps[s] = held is { } h ? (2, h) : (0, null);   // tie with nothing sounding = leading rest
         else
            steps[s] = (1, held = reference + Rel(tok)!.Value);
      }
      return steps;
   }
}
