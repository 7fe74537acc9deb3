/*
 * Generates a melody as a list of notes timed in beats, each with a MIDI-range pitch and velocity.
 * A seeded xorshift Dice makes every random choice, so the same options, length and pitch set
 * always give the same notes. Generate sorts the allowed pitches into a list and draws two one-bar
 * rhythm templates, each pairing onset offsets with moves along that list. It then walks a working
 * index through the list bar by bar, cycling the templates in groups of four bars, and resolves
 * phrase endings to cadence or root tones.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>A generated note in beat coordinates.</summary>
public sealed record GeneratedNote(
	double Start,
	double Duration,
	int Pitch,
	int Velocity);

/// <summary>Small deterministic RNG for reproducible generation.</summary>
internal sealed class Dice(int seed)
{
	/// <summary>
	/// Seeds below 1 are treated as 1 before being mixed into the starting state.
	/// </summary>
	private uint _state = (uint)(Math.Max(1, seed) * unchecked((int)0x9E3779B1) ^ unchecked(
		(int)0x9E3779B9));
	public double Next()
	{
		// Shift-xor step; dividing the 32-bit state by 2^32 gives a value in [0, 1).
		_state ^= _state << 13;
		_state ^= _state >> 17;
		_state ^= _state << 5;
		return _state / 4294967296.0;
	}

	public bool Chance(double p) => Next() < p;
	/// <summary>
	/// Both ends are inclusive: Range(1, 2) scales Next() into [0, 2), giving 1 or 2.
	/// </summary>
	public int Range(int min, int max) => min + (int)(Next() * (max - min + 1) * 0.999999);
}

/// <summary>Options for <see cref="MelodyGenerator"/>.</summary>
public sealed record MelodyOptions
{
	public MelodyStyle Style { get; init; }
	public double Complexity { get; init; } = 0.45;
	public double Loudness { get; init; } = 0.6;
	public int Root { get; init; }
	public MusicalScaleKind Scale { get; init; } = MusicalScaleKind.Minor;
	public int LowPitch { get; init; } = 60;
	public int Range { get; init; } = 14;
	public double Density { get; init; } = 0.55;
	public double StepBeats { get; init; } = 0.25;
	public double Legato { get; init; } = 0.7;
	public double Leaps { get; init; } = 0.2;
	public int Seed { get; init; } = 1;
}

/// <summary>
///     Pattern-based melody generator (house, ambient, bass, synth): rhythmic
///     cells quantised to a fine step, stepwise motion with occasional leaps,
///     all constrained to the chosen scale or chord tones.
/// </summary>
public static class MelodyGenerator
{
	/// <summary>
	///     Generates notes over <paramref name="lengthBeats" /> of music.
	///     <paramref name="pitchSet" /> constrains melodic pitches (e.g. chord
	///     tones); null uses the scale.
	/// </summary>
	public static IReadOnlyList<GeneratedNote> Generate(
		double lengthBeats, MelodyOptions o, IReadOnlyList<int>? pitchSet = null)
	{
		Dice dice = new(o.Seed);
		// Bass without a pitch set drops two octaves, but not below 24; LowPitch 60 becomes 36.
		int low = pitchSet == null && o.Style == MelodyStyle.Bass && o.LowPitch >= 50
			? Math.Max(24, o.LowPitch - 24)
			: o.LowPitch;
		// Range is clamped to 1..48 and yields Range+1 candidates, so low 60 and Range 14 test
		// 60..74 against the scale.
		IEnumerable<int> source = pitchSet is { Count: > 0 }
			? pitchSet
			: Enumerable.Range(Math.Clamp(low, 0, 127),
					Math.Clamp(o.Range, 1, 48) + 1)
				.Where(p => p <= 127 && MusicalScale.Contains(p, o.Root, o.Scale));
		List<int> pitches = [.. source.Distinct().OrderBy(p => p)];
		// A single fallback pitch keeps the index arithmetic below valid when nothing matches.
		if (pitches.Count == 0)
		{
			pitches.Add(Math.Clamp(low, 0, 127));
		}

		// The double modulo keeps the pitch class non-negative for pitches below Root; without a
		// root match the walk starts mid-list.
		int root = pitches.FindIndex(p => ((p - o.Root) % 12 + 12) % 12 == 0);
		int cur = root >= 0 ? root : pitches.Count / 2;

		// Phrase endings resolve to chord tones, or to root and fifth of the scale.
		bool IsCadenceTone(int pitch) =>
			pitchSet is { Count: > 0 } || ((pitch - o.Root) % 12 + 12) % 12 is 0 or 7;

		double step = Math.Max(0.08333333333333333, o.StepBeats);
		int perBar = Math.Max(1, (int)Math.Round(4 / step));
		// The epsilon makes exactly 8 beats give 2 bars, not 3.
		int bars = Math.Max(1, (int)Math.Ceiling(lengthBeats / 4 - 1e-9));
		double c = Math.Clamp(o.Complexity, 0, 1);
		double velocity = Math.Clamp(o.Loudness, 0, 1);

		// With the defaults, density is 0.55 × (0.45 + 0.405) ≈ 0.47.
		double density = Math.Clamp(o.Density * (0.45 + c * 0.9), 0.05, 0.95);
		double leapsProb = Math.Clamp(o.Leaps * (0.25 + c * 1.5), 0, 0.85);
		double legato = o.Style switch
		{
			MelodyStyle.Synth => Math.Min(o.Legato, 0.55),
			MelodyStyle.Ambient => Math.Max(o.Legato, 0.9),
			_ => o.Legato
		};

		// Rhythm templates: offsets (in steps) that carry onsets in a bar.
		(List<int> offsets, List<int> moves) TwoFourBase()
		{
			List<int> offsets = [];
			for (int pos = 0; pos < perBar; pos++)
			{
				double beat = pos * step;
				// Even whole beats weigh 1.0, odd beats 0.85, eighths 0.6 and other steps 0.35.
				double weight = Math.Abs(beat % 1) < 1e-9
					? Math.Abs(beat % 2) < 1e-9 ? 1.0 : 0.85
					: Math.Abs(beat % 0.5) < 1e-9
						? 0.6
						: 0.35;
				if (o.Style == MelodyStyle.House && Math.Abs(beat % 0.5 - 0.25) < 1e-9)
				{
					weight *= 1.35; // offbeat 1/8 accent
				}

				if (o.Style == MelodyStyle.Synth)
				{
					weight = 0.75 + (dice.Next() * 0.35);
				}

				// Position 0 is always kept, so every template has at least one onset.
				if (pos == 0 || dice.Chance(Math.Clamp(density * weight * 1.4, 0, 0.95)))
				{
					offsets.Add(pos);
				}
			}

			List<int> moves = [];
			int carry = 0;
			foreach (int _ in offsets)
			{
				int move;
				// After a leap, the next move steps back 1 or 2 the opposite way.
				if (carry != 0)
				{
					move = -(Math.Sign(carry) * dice.Range(1, 2));
					carry = 0;
				}
				else if (dice.Chance(leapsProb))
				{
					move = (dice.Chance(0.5) ? 1 : -1) * (o.Style == MelodyStyle.Bass
						? dice.Chance(0.7) ? 4 : 7
						: dice.Range(3, 5));
					carry = move;
				}
				else
				{
					double r = dice.Next();
					// Moves of -2, -1, 0, +1 and +2 occur with probabilities 12%, 33%, 10%, 33%
					// and 12%.
					move = r < 0.12 ? -2 : r < 0.45 ? -1 : r < 0.55 ? 0 : r < 0.88 ? 1 : 2;
				}

				moves.Add(move);
			}

			return (offsets, moves);
		}
		(List<int> offsets, List<int> moves) bases = TwoFourBase();
		(List<int> offsets, List<int> moves) alt = TwoFourBase();

		List<GeneratedNote> notes = [];
		int working = cur;
		for (int bar = 0; bar < bars; bar++)
		{
			// Bars cycle through four roles: 0 restarts near the start index, 1 shifts the base
			// template and varies its hook, 2 repeats it, and 3 plays the alternate.
			int template = bar % 4;
			bool variation = template == 3;
			(List<int> offsets, List<int> moves) tpl =
				variation ? alt : bases;
			int offset = template == 1
				? (dice.Chance(0.5) ? 1 : -1) * dice.Range(1, 2)
				: 0;
			if (template == 0)
			{
				working = cur + (bar > 0 && dice.Chance(0.3) ? dice.Range(-2, 2) : 0);
			}

			for (int n = 0; n < tpl.offsets.Count; n++)
			{
				int move = tpl.moves[n];
				if (template == 1 && dice.Chance(0.25))
				{
					move += dice.Chance(0.5) ? 1 : -1; // hook variation
				}

				working = working + move;
				// Overshoots reflect off the ends: with 8 pitches, 9 becomes 5 and -2 becomes 2;
				// the clamp catches larger jumps.
				if (working < 0)
				{
					working = -working;
				}

				if (working >= pitches.Count)
				{
					working = Math.Max(0, (2 * (pitches.Count - 1)) - working);
				}

				working = Math.Clamp(working, 0, pitches.Count - 1);
				bool isPhraseEnd = n == tpl.offsets.Count - 1;
				int pitchIndex = Math.Clamp(working + offset, 0, pitches.Count - 1);
				// With a pitch set, every index counts as a cadence tone, so the nearest one is
				// pitchIndex itself. Bar 3 snaps to the nearest root only when a root exists, so
				// First always has a match.
				if (isPhraseEnd && (template == 1 || template == 3))
				{
					int resolved = Enumerable.Range(0, pitches.Count)
						.Where(i => IsCadenceTone(pitches[i]))
						.DefaultIfEmpty(pitchIndex)
						.OrderBy(i => Math.Abs(i - pitchIndex)).First();
					if (template == 3 && root >= 0)
					{
						resolved = Enumerable.Range(0, pitches.Count)
							.Where(i => ((pitches[i] - o.Root) % 12 + 12) % 12 == 0)
							.OrderBy(i => Math.Abs(i - pitchIndex)).First();
					}

					pitchIndex = resolved;
					working = pitchIndex;
				}

				double beat = (bar * 4) + (tpl.offsets[n] * step);
				// Onsets at or after the end stop the bar, which truncates the last one.
				if (beat >= lengthBeats - 1e-9)
				{
					break;
				}

				double nextBeat = n + 1 < tpl.offsets.Count
					? (bar * 4) + (tpl.offsets[n + 1] * step)
					: (bar * 4) + 4;
				// A note lasts until the next onset or the bar end, scaled by legato, and never
				// less than half a step.
				double duration = Math.Max(step * 0.5, (nextBeat - beat) * legato);
				if (isPhraseEnd && (template == 1 || template == 3))
				{
					duration = Math.Max(duration, Math.Min(2, nextBeat - beat));
				}

				duration = Math.Min(duration, Math.Min(2, lengthBeats - beat));

				// Accent: downbeats and strong offbeats are louder.
				double posBeats = tpl.offsets[n] * step;
				// At loudness 0.6 the base is 73 and the accent 16: downbeats add 16, other whole
				// beats add 9, plus ±6 jitter.
				int velocityByte = (int)(42 + (velocity * 52));
				int accent = (int)(6 + (velocity * 18));
				int vel = velocityByte + (posBeats < 1e-9
					? accent
					: Math.Abs(posBeats % 1) < 1e-9 ? (int)(accent * 0.6) : 0) +
					dice.Range(-6, 6);
				notes.Add(new GeneratedNote(beat, Math.Max(1d / 128d, duration),
					pitches[pitchIndex], Math.Clamp(vel, 25, 127)));
			}
		}

		return notes;
	}
}
