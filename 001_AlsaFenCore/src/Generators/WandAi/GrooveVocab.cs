namespace AlsaFen.Core.Generators.WandAi;

/// <summary>The 16th-note layer's input vocabulary and step-token table - ONE
/// source for training (released/dev/WandAiTrain groove-data.py), the
/// committed groove model, and the app, by the established GetTokenNames /
/// art/style_tokens.json pattern. A vocab edit regenerates
/// Assets/music/wand-ai/groove-vocab.json and bumps GrooveEngine.ModelVersion;
/// the A-round fails until all agree.
///
/// Target = (config, L[4,17], v, a, Δ): per step, kick/perc/hats binary and
/// the letter-index-16 bass object. Config = 8 tokens (3 instrument bits +
/// bass_exists), then bass_rel ∈ [-12, 12] when present. VocabIn = 210 is the
/// [C, pos, emb_in] input embedding (208 tokens + BAR/PAD).</summary>
public static class GrooveVocab
{
   public const int Steps = 16, RelMin = -12, RelMax = 12, NRel = 25, NCombo = 8;
   /// <summary>
   /// Each of the 8 drum combos appears once without bass and once with each of the 25 rels, so 8 +
   /// 8*25 = 208 step tokens.
   /// </summary>
   public const int NStep = NCombo + NCombo * NRel;   // 208
   /// <summary>
   /// BAR and PAD sit just past the step tokens, so Decode and Hits reject them and any token of
   /// 208 or more.
   /// </summary>
   public const int Bar = NStep, Pad = NStep + 1, VocabIn = NStep + 2;   // 208, 209, 210
   const int S = NCombo;   // bass tokens start at 8, laid out [S + combo*25 + rel_idx]

   public static int Encode(bool kick, bool bass, bool perc, bool hats, int rel)
   {
      // The bit order is kick 1, perc 2, hats 4, with bass kept apart. Kick+hats is combo 5.
      int combo = (kick ? 1 : 0) + (perc ? 2 : 0) + (hats ? 4 : 0);
      // A rel outside [-12, 12] is clamped before encoding, so it decodes to the clamped end.
      // Kick+hats with bass at rel 3 gives 8 + 5*25 + 15 = 148. Without bass, rel is dropped and
      // the token is just the combo.
      return bass ? S + combo * NRel + (Math.Clamp(rel, RelMin, RelMax) - RelMin) : combo;
   }

   public static StepHits Decode(int token)
   {
      if (token < 0 || token >= NStep)
         throw new ArgumentOutOfRangeException(nameof(token));
      if (token < S)
         return new StepHits((token & 1) != 0, false, (token & 2) != 0, (token & 4) != 0, 0);
      // The inverse of Encode: token 148 gives t = 140, combo 5 and rel 15 - 12 = 3.
      int t = token - S, combo = t / NRel, rel = (t % NRel) + RelMin;
      return new StepHits((combo & 1) != 0, true, (combo & 2) != 0, (combo & 4) != 0, rel);
   }

   /// <summary>What a token actually sounds as - the GrooveEngine's oracle and
   /// bass_rel quantiser share this ONE table (the Decode(Encode(...)) identity
   /// changes when an edit changes the mapping).</summary>
   static readonly StepHits[] Table = Enumerable.Range(0, NStep).Select(Decode).ToArray();
   /// <summary>
   /// There are no bounds checks beyond the array's own, so BAR, PAD or a negative token throws
   /// IndexOutOfRangeException here.
   /// </summary>
   public static StepHits Hits(int token) => Table[token];

   // ---- The C conditioning block (the routing pattern guarantees in-distribution
   // gates per section; training reads it from take.json steps.csv). ----

   public static readonly string[] Sections = ["intro", "groove", "build", "drop", "breakdown", "transition", "outro", "silence"];
   /// <summary>
   /// Each offset is the previous one plus its block's width: 8, 8, 5, 8, 1, 4 and 1 make 35.
   /// </summary>
   public const int OffSection = 0, OffNext = 8, OffToEnd = 16, OffPhrase = 21, OffEnergy = 29, OffParts = 30, OffFill = 34, CondDim = 35;

   /// <summary>C = [section one-hot 8, next-section one-hot 8, bars_to_end 5,
   /// bar_in_phrase one-hot 8, section energy scalar, drum-rack presence bits 4,
   /// fill flag] - the WandAiTrain groove-data.py layout, ONE vocabulary. parts
   /// is kick, bass, perc, hats; energy arrives as 0..1.</summary>
   public static float[] Cond(string section, string? next, int barsToEnd, int barInPhrase,
      double energy, bool[] parts, bool fill)
   {
      var c = new float[CondDim];
      var si = Array.IndexOf(Sections, section);
      // A section name not in the list leaves its one-hot block all zero rather than throwing. The
      // match is ordinal and case-sensitive.
      if (si >= 0) c[OffSection + si] = 1;
      if (next is not null)
      {
         var ni = Array.IndexOf(Sections, next);
         if (ni >= 0) c[OffNext + ni] = 1;
      }
      // Five buckets hold 0, 1, 2, 3 and 4-or-more bars, and a negative count lands in bucket 0.
      c[OffToEnd + Math.Clamp(barsToEnd, 0, 4)] = 1;
      // This takes a true modulo so a negative bar index still lands in 0..7. For example -1 goes
      // to 7.
      c[OffPhrase + ((barInPhrase % 8) + 8) % 8] = 1;
      c[OffEnergy] = (float)Math.Clamp(energy, 0, 1);
      // parts must hold at least 4 entries in the order kick, bass, perc, hats, or this throws.
      for (int i = 0; i < 4; i++)
         c[OffParts + i] = parts[i] ? 1f : 0f;
      c[OffFill] = fill ? 1f : 0f;
      return c;
   }

   /// <summary>
   /// Any value above 0.5 counts as present, so this reads back exactly the 0/1 bits that Cond
   /// writes.
   /// </summary>
   public static bool[] PartsOf(ReadOnlySpan<float> cond) =>
      // kick,bass,perc,hats (C layout order) -> D6's vocabulary [drums, bass, percussion, synths]
      [cond[OffParts] > 0.5f, cond[OffParts + 1] > 0.5f, cond[OffParts + 2] > 0.5f, cond[OffParts + 3] > 0.5f];

   /// <summary>One step's hits of a bar - macro_rate / seed_var / restate
   /// all read the step tokens through this, so the assert has ONE attribution
   /// and the character inputs are direct functions of the owned groove.</summary>
   public readonly record struct StepHits(bool Kick, bool Bass, bool Perc, bool Hats, int Rel)
   {
      /// <summary>
      /// Any part not matched above reads as Hats.
      /// </summary>
      public bool Has(GroovePart part) => part switch
      {
         GroovePart.Kick => Kick,
         GroovePart.Bass => Bass,
         GroovePart.Perc => Perc,
         _ => Hats,
      };
   }
}
