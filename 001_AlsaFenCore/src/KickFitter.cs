/*
 * Fits a recorded single drum hit to kick synthesis parameters and returns them with a confidence
 * score, diagnostic errors and notes. Fit cleans and trims the samples and rejects silence, wrong
 * length, missing low body or a second hit. It then low-passes the body and cuts it into half
 * cycles between zero crossings. Those half cycles feed FitPitch, a grid search over sweep decay
 * and curve with a least-squares solve for tail and sweep depth, and FitAmp, a grid search over
 * the envelope stages with and without tanh clipping. The parameters built so far go, in that
 * order, to FitDrive, which reads odd harmonics of the settled tail, and then FitClick, which
 * compares the high band against the model rendered without its click.
 */
using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// Reads a recorded kick into the Kick Designer model: amplitude envelope, pitch sweep, harmonic
/// balance, click. Returns the best read together with a Confidence.
/// </summary>
public static class KickFitter
{
	/// <summary>
	/// Both also bound the raw input in Fit: a sample longer than four times their sum in seconds
	/// is rejected before any analysis.
	/// </summary>
	public const double MaxSeconds = 2.6, MaxOffsetSeconds = 0.5;

	/// <summary>
	/// LowBandHz is the low-pass cutoff that isolates the body and also sets FitAmp's gain
	/// compensation. ClickBandHz is the high-pass cutoff for the click and the lowest frequency the
	/// click centroid scans.
	/// </summary>
	private const double LowBandHz = 1200, ClickBandHz = 1500;

	/// <summary>Limits of a readable tail: outside them the sample gets no fit instead of a wrong
	/// one.</summary>
	public const double MinTailHz = 27, MaxTailHz = 262;

	/// <summary>
	/// The pitch limit rejects a fit whose weighted RMS error is larger, and it is also where the
	/// pitch half of the confidence reaches zero. ClickWindow is the click analysis length in
	/// seconds and the default click length when the 90% energy point is not reached.
	/// </summary>
	private const double MaxPitchErrorSemitones = 4, ClickWindow = 0.012;

	/// <param name="mono">The recorded hit: one channel, the file at its own rate.</param>
	/// <param name="current">Parameters the result is written into: what the sample does not show
	/// stays as it is.</param>
	/// <exception cref="KickFitException">In words for someone to read: there is no kick in the
	/// sample, it is too long, or there are two hits in it.</exception>
	public static KickFit Fit(ReadOnlySpan<float> mono, int rate, KickParams? current = null)
	{
		// With no parameters given, defaults are used, so every field the fit leaves alone comes
		// from the record's own initializers.
		current ??= new();
		if (rate < 8000) throw new KickFitException("The sample rate is too low to read a kick.");
		// At 48000 Hz the limit is 48000 × 3.1 × 4 = 595200 samples.
		if (mono.Length > (int)(rate * (MaxSeconds + MaxOffsetSeconds) * 4.0))
			throw new KickFitException("Too long for a kick.");

		var x = new float[mono.Length];
		// NaN and infinite samples become zero so that sorting and the peak stay finite.
		for (int i = 0; i < x.Length; i++) x[i] = float.IsFinite(mono[i]) ? mono[i] : 0;

		// Remove a DC offset, read as the median of the samples.
		var sorted = (float[])x.Clone();
		Array.Sort(sorted);
		// For an even count this takes the upper of the two middle samples.
		float median = sorted.Length > 0 ? sorted[sorted.Length / 2] : 0;
		float peak = 0;
		foreach (var v in x)
			peak = MathF.Max(peak, MathF.Abs(v));
		// The second test catches a constant signal, whose whole peak is just the offset.
		if (peak < 0.0001f || peak - MathF.Abs(median) < 0.0001f)
		{
			throw new KickFitException("The sample is silent.");
		}

		// The offset is removed only when it exceeds 0.2% of the peak. The peak is read again
		// because the shift changes it.
		if (MathF.Abs(median) > 0.002f * peak)
		{
			for (int i = 0; i < x.Length; i++)
				x[i] -= median;
			peak = 0;

			for (int i = 0; i < x.Length; i++)
				peak = MathF.Max(peak, MathF.Abs(x[i]));
		}

		int start = 0, end = x.Length - 1;
		// The onset is the first sample reaching 2% of the peak, backed up by one sample. The end
		// is the last sample above 0.1%, which keeps the quiet tail.
		while (start < x.Length && MathF.Abs(x[start]) < 0.02f * peak)
			start++;
		start = Math.Max(0, start - 1);
		while (end > start && MathF.Abs(x[end]) < 0.001f * peak) end--;
		double seconds = (double)(end - start + 1) / rate;
		// For example, at 44100 Hz a first loud sample at 30000 gives 0.68 s and is rejected.
		if (start / (double)rate > 0.5)
			throw new KickFitException(string.Create(CultureInfo.InvariantCulture,
				$"The hit starts {start / (double)rate:0.00} s into the file: trim the silence before it."));
		if (seconds > MaxSeconds)
			throw new KickFitException(string.Create(CultureInfo.InvariantCulture,
				$"Too long for a kick: {seconds:0.0} s sound, Kick Designer's longest hit is 2.3 s."));
		if (seconds < 0.02)
			throw new KickFitException("Too short for a kick: under 20 ms.");

		// Up to 20 ms (rate / 50 samples) past the detected end is kept when the file has it, so
		// the filter and the last cycle are not cut short.
		int count = Math.Min(x.Length - start, (end - start + 1) + rate / 50);
		var signal = new double[count];
		for (int i = 0; i < count; i++)
			signal[i] = x[start + i];

		// A zero-phase filter keeps the body's zero crossings at the same times as in the raw
		// signal.
		var low = ZeroPhase(signal, rate, LowBandHz, highPass: false);
		double all = 0, lowPower = 0;
		for (int i = 0; i < count; i++)
		{
			all += signal[i] * signal[i];
			lowPower += low[i] * low[i];
		}
		// The sample is rejected when the low band carries under a quarter of the total energy.
		if (lowPower < 0.25 * all)
			throw new KickFitException("Not a kick: most of the sound is above 1.2 kHz, there is no low " +
				"body to follow.");
		if (HasSecondHit(low, rate))
			throw new KickFitException("More than one hit in the sample: give a single kick.");

		var cycles = HalfCycles(low, rate);
		double top = cycles.Count == 0 ? 0 : cycles.Max(c => c.Peak);
		// Only half cycles at 3% or more of the loudest one and within 15…3000 Hz count toward the
		// pitch, and at least six are needed.
		var body = cycles.Where(c => c.Peak >= 0.03 * top && c.Hz >= 15 && c.Hz <= 3000).ToList();
		if (body.Count < 6)
			throw new KickFitException("No low pitch sweep found: the body has too few cycles to read a " +
				"pitch.");

		var notes = new List<string>();
		var pitch = FitPitch(body, top);
		// The tail is a MIDI note number, with 69 at 440 Hz: a tail of 36 gives 440 × 2^(−33/12) ≈
		// 65.4 Hz.
		double tail = 440 * Math.Pow(2, (pitch.Tail - 69) / 12);
		if (pitch.Error > MaxPitchErrorSemitones)
			throw new KickFitException("No low pitch sweep found: the low band has no steady pitch (not a " +
				"kick-like sample).");
		if (tail is < MinTailHz or > MaxTailHz)
			throw new KickFitException(string.Create(CultureInfo.InvariantCulture,
				$"No kick tail found: the low band ends at {tail:0} Hz, Kick Designer's tail is C1…B3 (33…247 Hz)."));

		// Tune counts semitones above note 24, from 0 to 35. For a tail of 36.3, Round gives 36
		// and Tune is 12, and the remaining 30 cents (at least 20) are reported in a note.
		int tune = (int)Math.Clamp(Math.Round(pitch.Tail) - 24, 0, 35);
		double tunedCents = (pitch.Tail - (24 + tune)) * 100;
		if (Math.Abs(tunedCents) >= 20)
			notes.Add(string.Create(CultureInfo.InvariantCulture,
				$"the sample's tail is {tail:0.0} Hz, {Math.Abs(tunedCents):0} cents {(tunedCents > 0 ? "above" : "below")} the nearest Tune note"));

		var amp = FitAmp(cycles, clip: false);
		var ampClip = FitAmp(cycles, clip: true);
		// The clipped envelope is chosen only when its cost is at least 15% lower, so plain decay
		// wins close calls.
		if (ampClip.Cost < 0.85 * amp.Cost)
			amp = ampClip;
		// The 1e-6 floor keeps the logarithm finite, at −120 dB.
		double level = 20 * Math.Log10(Math.Max(amp.Level, 1e-6));
		var parameters = current with
		{
			Tune = tune, Pitch = pitch.Semitones, PitchDecay = pitch.DecayMs, PitchCurve = pitch.Curve,
			Attack = amp.Attack, Hold = amp.Hold, Decay = amp.Decay, DecayCurve = amp.Curve,
			Clip = amp.Clip, LevelDb = Math.Clamp(level, -24, 6)
		};
		// Level stops at -24 dB: a quieter sample is noted.
		if (level < -24)
			notes.Add("the sample is quieter than Level reaches (−24 dB)");

		bool harmonicsFitted = false;
		// FitDrive reads the tune, sweep and envelope just written, so it must run after them.
		var shape = FitDrive(signal, rate, parameters, amp, cycles);
		if (shape is not null)
		{
			parameters = parameters with { Drive = shape.Value.Drive, Shape = shape.Value.Shape };
			harmonicsFitted = true;
		}
		else notes.Add("Drive and Shape kept: the tail is too short at a steady pitch to read its " +
			"harmonics");

		bool clickFitted = false;
		// FitClick renders these parameters, including the fitted Drive and Shape, as the body it
		// subtracts, so it runs last. ClickDecay changes only when the fit returns one.
		var click = FitClick(signal, rate, parameters);
		if (click is not null)
		{
			parameters = parameters with
				{ Click = click.Value.Level, ClickType = click.Value.Type, ClickTone = click.Value.Tone };
			if (click.Value.Decay is { } snap) parameters = parameters with { ClickDecay = snap };
			clickFitted = true;
		}
		else parameters = parameters with { Click = 0 };

		// Half the score comes from the pitch error against its limit and half from the envelope
		// error against 0.25. A pitch error of 1 semitone and an envelope error of 0.05 give 0.375
		// + 0.4 = 0.775.
		double confidence = 0.5 * Math.Max(0, 1 - pitch.Error / MaxPitchErrorSemitones)
			+ 0.5 * Math.Max(0, 1 - amp.Error / 0.25);
		return new KickFit(parameters,
			Quality: Math.Clamp(confidence, 0, 1),
			PitchErrorSemitones: pitch.Error, EnvelopeError: amp.Error,
			TailHz: tail, StartHz: tail * Math.Pow(2, pitch.Semitones / 12),
			OffsetSeconds: start / (double)rate, LengthSeconds: seconds,
			DriveEstimated: harmonicsFitted, ClickFound: clickFitted, Notes: notes);
	}

	/// <summary>
	/// Filters a copy with a second-order Butterworth biquad, built by the bilinear transform with
	/// tan prewarping, run forward and then backward. The phase shifts cancel and the magnitude
	/// response is squared, so the cutoff sits at −6 dB.
	/// </summary>
	internal static double[] ZeroPhase(
		double[] input, int rate, double hz, bool highPass)
	{
		// Capping the cutoff at 0.45 of the rate keeps tan finite and the filter stable.
		double k = Math.Tan(Math.PI * Math.Min(hz, rate * 0.45) / rate);
		double normalization = 1 / (1 + Math.Sqrt(2) * k + k * k);
		double b0, b1, b2;
		if (highPass)
		{
			b0 = normalization;
			b1 = -2 * normalization;
			b2 = normalization;
		}
		else
		{
			b0 = k * k * normalization;
			b1 = 2 * b0;
			b2 = b0;
		}

		double a1 = 2 * (k * k - 1) * normalization;
		double a2 = (1 - Math.Sqrt(2) * k + k * k) * normalization;
		var forward = new double[input.Length];
		double s1 = 0, s2 = 0;
		// Transposed direct form II: s1 and s2 carry the two delayed state values.
		for (int i = 0; i < input.Length; i++)
		{
			double value = b0 * input[i] + s1;
			s1 = b1 * input[i] - a1 * value + s2;
			s2 = b2 * input[i] - a2 * value;
			forward[i] = value;
		}

		// The state is cleared so the backward pass starts fresh from the last sample.
		s1 = s2 = 0;
		for (int i = input.Length - 1; i >= 0; i--)
		{
			double value = b0 * forward[i] + s1;
			s1 = b1 * forward[i] - a1 * value + s2;
			s2 = b2 * forward[i] - a2 * value;
			forward[i] = value;
		}

		return forward;
	}

	/// <summary>
	/// Splits the low band into 10 ms RMS frames and, from the loudest frame on, looks for a fall
	/// followed by a rise.
	/// </summary>
	private static bool HasSecondHit(double[] low, int rate)
	{
		int frame = Math.Max(1, rate / 100);
		var windows = new List<double>();
		for (int i = 0; i + frame <= low.Length; i += frame)
		{
			double energy = 0;
			for (int j = i; j < i + frame; j++)
				energy += low[j] * low[j];
			windows.Add(Math.Sqrt(energy / frame));
		}

		// Under eight frames (80 ms) there is too little to judge, and the sample counts as one
		// hit.
		if (windows.Count < 8)
			return false;
		double peak = windows.Max();
		double minimum = double.MaxValue;
		bool softened = false;
		for (int i = windows.IndexOf(peak); i < windows.Count; i++)
		{
			// Each frame is smoothed as the maximum over it and the next two, so a single dip
			// between cycles cannot trigger.
			double nearby = i + 2 < windows.Count ? Math.Max(windows[i], Math.Max(windows[i + 1], windows[i + 2])) : windows[i];
			if (nearby < 0.1 * peak)
				softened = true;
			minimum = Math.Min(minimum, nearby);
			// With a peak of 1, a fall to 0.02 followed by a rise to 0.09 passes both tests (0.09
			// > 0.08 and > 0.05) and counts as a second hit.
			if (softened && nearby > 4 * minimum && nearby > 0.05 * peak)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Cuts the low band into lobes that cross a noise gate at 1% of the peak. A lobe closes when
	/// the signal crosses the gate with the opposite sign, and the last open lobe is never added.
	/// </summary>
	private static List<HalfCycle> HalfCycles(double[] low, int rate)
	{
		double peak = 0;
		foreach (var v in low) peak = Math.Max(peak, Math.Abs(v));
		double noise = 0.01 * peak;

		var cycles = new List<HalfCycle>();
		int side = 0;
		double from = 0, crossing = 0, peakNow = 0, peakAt = 0;
		for (int i = 0; i < low.Length; i++)
		{
			if (i > 0 && low[i - 1] < 0 != low[i] < 0)
			{
				double slope = low[i] - low[i - 1];
				// The zero crossing is interpolated linearly between the two samples, with the
				// midpoint used for a flat step.
				crossing = (i - 1 + (Math.Abs(slope) > 1e-30 ? -low[i - 1] / slope : 0.5)) / rate;
			}

			int sign = low[i] > noise ? 1 : low[i] < -noise ? -1 : 0;
			if (sign != 0 && sign != side)
			{
				// Hz comes from a half period: a 5 ms lobe gives 1 / (2 × 0.005) = 100 Hz. Time is
				// the lobe's midpoint.
				if (side != 0 && crossing > from)
					cycles.Add(new((from + crossing) / 2, crossing - from,
						1 / (2 * (crossing - from)), peakNow, peakAt));
				// The first lobe is taken to start at time 0, the trimmed onset.
				from = side == 0 ? 0 : crossing;
				side = sign;
				peakNow = 0;
			}

			if (side != 0 && Math.Abs(low[i]) > peakNow)
			{
				peakNow = Math.Abs(low[i]);
				peakAt = i / (double)rate;
			}
		}

		return cycles;
	}

	/// <summary>
	/// Fits the note height of each half cycle as tail + semitones × (1 − Tension(t / decay,
	/// curve)), searching decay and curve on a grid.
	/// </summary>
	private static PitchFit FitPitch(List<HalfCycle> cycles, double top)
	{
		double[] times = cycles.Select(c => c.Time).ToArray();
		double[] heights = cycles.Select(c => 69 + 12 * Math.Log2(c.Hz / 440)).ToArray();
		// The weight grows with the square root of duration and with the peak up to 20% of the
		// loudest, so faint and short lobes count less.
		double[] weights = cycles.Select(c => Math.Sqrt(c.Seconds)
			* Math.Min(1, c.Peak / (0.2 * top))).ToArray();

		// Where the decay has settled, the pitch sits on its tail: the median of the later half is
		// the prior for the tail.
		double[] held = Enumerable.Range(0, times.Length)
			.Where(i => times[i] >= (times[0] + times[^1]) / 2)
			.Select(i => heights[i]).Order().ToArray();
		// With no cycles in the later half, the last cycle's height is the prior.
		double prior = held.Length == 0 ? heights[^1] : held[held.Length / 2];
		double priorWeight = 0.05 * weights.Sum();

		(double Cost, double Tail, double Semitones) Solve(double decayMs, double curve)
		{
			// For fixed decay and curve the model is linear in tail and semitones, so a weighted
			// least-squares line is solved. The prior enters as one extra point at x = 0 with
			// weight priorWeight, which pulls the tail toward it.
			double n = priorWeight, sx = 0, sxx = 0, sy = priorWeight * prior, sxy = 0;
			double decay = Math.Max(decayMs * 0.001, 1e-4);
			for (int i = 0; i < times.Length; i++)
			{
				if (weights[i] <= 0)
					continue;

				double x = 1 - KickLayout.Tension(times[i] / decay, curve);
				n += weights[i];
				sx += weights[i] * x;
				sxx += weights[i] * x * x;
				sy += weights[i] * heights[i];
				sxy += weights[i] * x * heights[i];
			}

			double determinant = n * sxx - sx * sx;
			double tail, semitones;
			// When the fit is nearly singular (all x alike), the tail is the weighted mean and
			// there is no sweep.
			if (determinant > 1e-9 * n * n)
			{
				tail = (sxx * sy - sx * sxy) / determinant;
				semitones = (n * sxy - sx * sy) / determinant;
			}
			else
			{
				tail = sy / n;
				semitones = 0;
			}

			if (semitones < 0 || semitones > 60)
			{
				semitones = Math.Clamp(semitones, 0, 60);
				// After clamping the sweep to 0…60 semitones, the tail is solved again as the best
				// intercept for that fixed slope.
				tail = (sy - semitones * sx) / n;
			}

			double cost = priorWeight * (tail - prior) * (tail - prior);
			for (int i = 0; i < times.Length; i++)
			{
				if (weights[i] <= 0)
					continue;

				double error = heights[i] - tail
					- semitones * (1 - KickLayout.Tension(times[i] / decay, curve));
				cost += weights[i] * error * error;
			}

			return (cost, tail, semitones);
		}

		(double Cost, double Tail, double Semitones, double DecayMs, double Curve) Search()
		{
			// Probe clamps each candidate to 5…400 ms and a curve of −1…1, then keeps the lowest
			// cost.
			var best = (Cost: double.MaxValue, Tail: prior, Semitones: 0.0, DecayMs: 45.0, Curve: 0.0);
			void Probe(double decay, double curve)
			{
				decay = Math.Clamp(decay, 5, 400);
				curve = Math.Clamp(curve, -1, 1);
				var result = Solve(decay, curve);
				if (result.Cost < best.Cost)
					best = (result.Cost, result.Tail, result.Semitones, decay, curve);
			}

			// Log grid (5 ms…400 ms), then two local passes around the best.
			double step = Math.Pow(400.0 / 5, 1.0 / 47);
			// This grid has 48 log-spaced decays by 25 curves, or 1200 solves. Each refinement is
			// a 9 × 9 grid, stepping a quarter and then a twentieth of a grid step in decay.
			for (int i = 0; i < 48; i++)
				for (int j = 0; j < 25; j++)
					Probe(5 * Math.Pow(step, i), -1 + 2 * j / 24.0);
			for (int pass = 0; pass < 2; pass++)
			{
				double a = best.DecayMs, w = best.Curve;
				double zoom = Math.Pow(step, pass == 0 ? 0.25 : 0.05);
				double span = pass == 0 ? 0.02 : 0.005;
				for (int i = -4; i <= 4; i++)
					for (int j = -4; j <= 4; j++)
						Probe(a * Math.Pow(zoom, i), w + span * j);
			}

			return best;
		}

		var fit = Search();

		// Drop the worst outliers (at most a quarter of the cycles) and fit again.
		double[] residual = Enumerable.Range(0, times.Length)
			.Select(i => Math.Abs(heights[i] - fit.Tail
				- fit.Semitones * (1 - KickLayout.Tension(times[i] / (fit.DecayMs * 0.001), fit.Curve))))
			.ToArray();
		double spread = Math.Sqrt(Enumerable.Range(0, times.Length)
			.Sum(i => weights[i] * residual[i] * residual[i]) / weights.Sum());
		// A cycle counts as an outlier beyond 2 semitones or 2.5 × the weighted RMS residual,
		// whichever is larger. Outliers are dropped in time order until a quarter of the count is
		// reached.
		double limit = Math.Max(2, 2.5 * spread);
		int dropped = 0;
		for (int i = 0; i < times.Length; i++)
		{
			if (residual[i] > limit && dropped < times.Length / 4)
			{
				weights[i] = 0;
				dropped++;
			}
		}

		if (dropped > 0)
		{
			// The prior keeps its value but its weight is recomputed from the remaining weights.
			priorWeight = 0.05 * weights.Sum();
			fit = Search();
		}

		// The error is the weighted RMS residual in semitones, including the prior term.
		double error = Math.Sqrt(Math.Max(0, fit.Cost)
			/ (weights.Sum() + priorWeight));
		return new PitchFit(fit.Tail, fit.Semitones, fit.DecayMs, fit.Curve, error);
	}

	/// <summary>Amplitude stage fit: minimize the weighted squared error of the body peaks against
	/// the envelope (cycles above 3 kHz are left out). For each (Attack, Hold, Decay, Curve)
	/// candidate, clip=off fits Level linearly; clip=on searches the tanh level instead.</summary>
	private static AmpFit FitAmp(List<HalfCycle> cycles, bool clip)
	{
		// All cycles up to 3 kHz are used, not just those passing the pitch threshold.
		var body = cycles.Where(c => c.Hz <= 3000).ToList();
		var t = body.Select(c => c.PeakTime).ToArray();
		// The factor 1 + (f / 1200)^4 approximately undoes the squared Butterworth low-pass
		// applied by ZeroPhase. It is capped at 2000 Hz, where it is about 8.7.
		var e = body.Select(c => c.Peak * (1 + Math.Pow(Math.Min(c.Hz, 2000.0) / LowBandHz, 4)))
			.ToArray();
		var w = body.Select(c => c.Seconds).ToArray();
		double max = e.Max(), last = t[^1] + body[^1].Seconds;
		var amp = new double[t.Length];
		double ceiling = Math.Tanh(1.2);

		(double Cost, double Level, double Attack, double Hold, double Decay, double Curve) best =
			(double.MaxValue, max, 0.3, 0, 260, 0);
		// Try clamps the envelope to its ranges, and Eval fills the shared amp array that FitLevel
		// then reads, so FitLevel is only valid inside Eval.
		void Try(double attack, double hold, double decay, double curve)
		{
			attack = Math.Clamp(attack, 0, 10);
			hold = Math.Clamp(hold, 0, 300);
			decay = Math.Clamp(decay, 20, 2000);
			curve = Math.Clamp(curve, -1, 1);
			var result = Eval(attack, hold, decay, curve);
			if (result.Cost < best.Cost)
				best = (result.Cost, result.Level, attack, hold, decay, curve);
		}

		(double Cost, double Level) Eval(double attack, double hold, double decay, double curve)
		{
			double correlation = 0, energy = 0;
			for (int i = 0; i < t.Length; i++)
			{
				amp[i] = KickLayout.Amp(t[i], attack, hold, decay, curve);
				correlation += w[i] * e[i] * amp[i];
				energy += w[i] * amp[i] * amp[i];
			}

			double level;
			double cost = 0;
			if (!clip)
			{
				// The least-squares level is correlation / energy, held within 0.9…1.5 × the
				// largest peak.
				level = Math.Clamp(energy > 0 ? correlation / energy : max, 0.9 * max, 1.5 * max);
				for (int i = 0; i < t.Length; i++)
				{
					double errorOfCycle = e[i] - level * amp[i];
					cost += w[i] * errorOfCycle * errorOfCycle;
				}
			}
			else
			{
				// The tanh level is not linear in Level, so search the peak over a band from 0.9 to 1.3
				// times the data's peak, in two passes, the second narrowed around the best.
				double lo = 0.9 * max, hi = Math.Min(1.3 * max, 1.19);
				cost = double.MaxValue;
				level = max;
				for (int pass = 0; pass < 2; pass++)
				{
					double at = lo;
					for (int i = 0; i <= 6; i++)
					{
						double d = lo + (hi - lo) * i / 6;
						var fitAt = FitLevel(d);
						if (fitAt.Cost < cost)
						{
							cost = fitAt.Cost;
							level = fitAt.Level;
							at = d;
						}
					}

					double width = (hi - lo) / 6;
					lo = Math.Max(0.9 * max, at - width);
					hi = Math.Min(Math.Min(1.3 * max, 1.19), at + width);
				}
			}

			double startMs = (attack + hold + decay) * 0.001;
			// An envelope whose attack, hold and decay add up to more than 1.5 × the sound's
			// length is penalized in proportion to the excess.
			if (startMs > last * 1.5)
				cost += (startMs - last * 1.5) * max * max;
			return (cost, level);
		}

		(double Cost, double Level) FitLevel(double peak)
		{
			// The gain is chosen so that at amp 1 the clipped curve tanh(1.2 × gain) / tanh(1.2)
			// equals the requested peak. The gain, not the peak, is returned as the Level.
			double gain = Math.Atanh(Math.Min(peak * ceiling, 0.9999)) / 1.2;
			double cost = 0;
			for (int i = 0; i < t.Length; i++)
			{
				double errorOfCycle = e[i] - Math.Tanh(1.2 * gain * amp[i]) / ceiling;
				cost += w[i] * errorOfCycle * errorOfCycle;
			}

			return (cost, gain);
		}

		// Coarse grid, then three passes narrowing around the best.
		double step = Math.Pow(2000.0 / 20, 1.0 / 35);
		// Holds run quadratically from 0 to 300 ms (i = 12 gives 300), with 36 log-spaced decays
		// from 20 to 2000 ms and 11 curves, all at a 0.3 ms attack: 5148 evaluations. Each
		// narrowing pass tries 7 × 7 × 7.
		for (int i = 0; i < 13; i++)
			for (int j = 0; j < 36; j++)
				for (int k = 0; k < 11; k++)
					Try(0.3, 300.0 * i * i / 144, 20 * Math.Pow(step, j), -1 + 2 * k / 10.0);
		for (int pass = 0; pass < 3; pass++)
		{
			double decay = best.Decay, curve = best.Curve, hold = best.Hold;
			double holdStep = pass == 0 ? 8 : pass == 1 ? 2 : 0.5;
			double zoom = Math.Pow(step, pass == 0 ? 0.25 : pass == 1 ? 0.07 : 0.02);
			double curveStep = pass == 0 ? 0.05 : pass == 1 ? 0.015 : 0.005;
			for (int i = -3; i <= 3; i++)
				for (int j = -3; j <= 3; j++)
					for (int k = -3; k <= 3; k++)
						Try(0.3, hold + holdStep * i, decay * Math.Pow(zoom, j), curve + curveStep * k);
		}

		// Settle the attack against the fit already found; the hold shrinks by what the attack grows.
		// A new attack must beat the settled fit by a tenth to be kept.
		var settled = best;
		foreach (double attack in new[] { 1.0, 2.0, 3.0, 4, 5, 7, 10 })
			Try(attack, Math.Max(0, settled.Hold - (attack - settled.Attack)), settled.Decay, settled.Curve);
		if (best.Cost > 0.9 * settled.Cost)
			best = settled;

		double total = 0;
		for (int i = 0; i < t.Length; i++) total += w[i];
		// The envelope error is the weighted RMS error relative to the largest compensated peak.
		double error = Math.Sqrt(Math.Max(0, best.Cost) / Math.Max(total, 1e-9)) / Math.Max(max, 1e-9);
		return new AmpFit(best.Attack, best.Hold, best.Decay, best.Curve, best.Level, clip, error, best.Cost);
	}

	/// <summary>
	/// Harmonic pairs for 21 shape steps by 101 drive steps are computed once, indexed as shape ×
	/// 101 + drive.
	/// </summary>
	private static readonly (double Rich, double Edge)[] HarmonicTable = BuildTable();

	private static (double Rich, double Edge)[] BuildTable()
	{
		var table = new (double, double)[21 * 101];
		for (int shape = 0; shape <= 20; shape++)
			for (int drive = 0; drive <= 100; drive++)
				table[shape * 101 + drive] = KickModel.Harmonics(drive / 100.0, shape / 20.0);
		return table;
	}

	private static (double Rich, double Edge) Table(int drive, int shape)
		=> HarmonicTable[shape * 101 + drive];

	private static (double Drive, double Shape)? FitDrive(
		double[] x, int rate, KickParams p, AmpFit amp, List<HalfCycle> cycles)
	{
		double over = KickModel.Length(p);
		double settled = 0;
		// Settled is the first millisecond (up to 400) at which the model's body pitch is within a
		// quarter semitone of its tail. When none is found it stays at 0.4 s.
		for (int i = 0; i <= 400; i++)
		{
			settled = i * 0.001;
			if (12 * Math.Log2(KickModel.BodyPitch(p, settled) / p.TailHz) < 0.25)
				break;
		}

		// Only cycles after the sweep settles, before the model ends, with model amplitude at
		// least 0.08 and within 20…400 Hz are used.
		var held = cycles.Where(c => c.Time >= settled && c.Time < over
			&& KickModel.Amp(p, c.Time) >= 0.08 && c.Hz is > 20 and < 400).ToList();
		if (held.Count < 6) return null;

		double[] hzs = held.Select(c => c.Hz).Order().ToArray();
		double hz = hzs[hzs.Length / 2];
		// Cycles within 4% of the median frequency only gate the fit. The window spans all held
		// cycles.
		var pure = held.Where(c => Math.Abs(c.Hz / hz - 1) < 0.04).ToList();
		if (pure.Count < 6) return null;

		double from = held[0].Time - held[0].Seconds / 2;
		double to = held[^1].Time + held[^1].Seconds / 2;
		// The window holds a whole number of periods, at most 8 and at least 3.
		int windowCycles = (int)Math.Min(8, Math.Floor((to - from) * hz));
		if (windowCycles < 3) return null;
		double windowLength = windowCycles / hz;
		// The window starts 60% of the way through the room left in the held span, kept inside
		// that span.
		int index = (int)Math.Round(Math.Max(from, Math.Min(to - windowLength, from + (to - from - windowLength) * 0.6)) * rate);
		int length = (int)Math.Round(windowLength * rate);
		if (index < 0 || index + length > x.Length || length < 16) return null;

		var re = new double[3];
		var im = new double[3];
		for (int i = 0; i < length; i++)
		{
			double time = (index + i) / (double)rate;
			double envelope = amp.Envelope(KickModel.Amp(p, time));
			if (envelope <= 1e-9)
				return null;
			// Dividing by the fitted envelope flattens the decay before the Hann window. Bins 0, 1
			// and 2 take the 1st, 3rd and 5th harmonics, with time measured from the window start.
			double sample = x[index + i] / envelope
				* (0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 0.5) / length));
			for (int k = 0; k < 3; k++)
			{
				double angle = 2 * Math.PI * (2 * k + 1) * hz * (i / (double)rate);
				re[k] += sample * Math.Cos(angle);
				im[k] -= sample * Math.Sin(angle);
			}
		}

		double strength = Math.Sqrt(re[0] * re[0] + im[0] * im[0]);
		if (strength < 1e-9)
			return null;
		double phase = Math.Atan2(im[0], re[0]);
		double ratio(int k, int index) =>
			(re[index] * Math.Cos(k * phase + (k - 1) * Math.PI / 2) + im[index] * Math.Sin(k * phase + (k - 1) * Math.PI / 2)) / strength;
		double measured3 = ratio(3, 1), measured5 = ratio(5, 2);
		(double Cost, double Drive, double Shape) best = (double.MaxValue, 0, 0);
		for (int s = 0; s <= 20; s++)
		{
			for (int d = 0; d <= 100; d++)
			{
				var (rich, edge) = Table(d, s);
				double cost = (rich - measured3) * (rich - measured3)
					+ (edge - measured5) * (edge - measured5) + 1e-6 * s;
				if (cost < best.Cost)
					best = (cost, d / 100.0, s / 20.0);
			}
		}

		return (best.Drive, best.Shape);
	}

	private static ClickFit? FitClick(double[] x, int rate, KickParams p)
	{
		// The click is read within the first 30 ms, and energy is compared over the first 12 ms,
		// which must hold at least 32 samples.
		int maxLength = Math.Min(x.Length, (int)(0.03 * rate));
		int windowLength = Math.Min(maxLength, (int)(ClickWindow * rate));
		if (windowLength < 32) return null;
		var source = x.AsSpan(0, maxLength).ToArray();
		var high = ZeroPhase(source, rate, ClickBandHz, highPass: true);
		var modelLow = KickModel.Render(p with { Click = 0 }, rate, maxLength, true, false, true)
			.Select(v => (double)v).ToArray();
		var modelHigh = ZeroPhase(modelLow, rate, ClickBandHz, highPass: true);
		// The gain is the linear level, raised by 1.2 / tanh(1.2) ≈ 1.44 when clipping is on.
		double gain = Math.Pow(10, p.LevelDb / 20.0) * (p.Clip ? 1.2 / Math.Tanh(1.2) : 1);
		// At 48000 Hz a frame is 6 samples, giving 96 frames over 12 ms.
		int frame = Math.Max(2, rate / 8000);
		int frames = windowLength / frame;
		var energy = new double[frames];
		double total = 0, bodyTotal = 0;
		for (int i = 0; i < frames; i++)
		{
			double measuredEnergy = 0, bodyEnergy = 0;
			for (int j = i * frame; j < (i + 1) * frame; j++)
			{
				measuredEnergy += high[j] * high[j];
				bodyEnergy += modelHigh[j] * modelHigh[j];
			}

			// Each frame keeps only the high-band energy the click-free body does not explain.
			energy[i] = Math.Max(0, measuredEnergy - bodyEnergy);
			total += energy[i];
			bodyTotal += bodyEnergy;
		}

		// The excess must reach a quarter of the body's own high-band energy plus a floor of
		// (0.003 × gain)² per sample.
		if (total < 0.25 * bodyTotal + Math.Pow(0.003 * gain, 2) * windowLength)
			return null;
		double cumulative = 0, value = ClickWindow;
		for (int i = 0; i < frames; i++)
		{
			cumulative += energy[i];
			if (cumulative >= 0.9 * total)
			{
				// The click length is where 90% of the excess energy is reached. At 48000 Hz,
				// frame 9 gives 60 / 48000 = 1.25 ms.
				value = (i + 1) * frame / (double)rate;
				break;
			}
		}

		// The spectrum is read over twice the click length and the evenness over the length
		// itself, each at least 2 ms and 32 samples and at most the window.
		int count = Math.Min(windowLength, Math.Max(32, (int)(Math.Max(2 * value, 0.002) * rate)));
		double measuredCentroid = Centroid(high, modelHigh, count, rate);
		double evenness = Evenness(high, Math.Min(windowLength, Math.Max(32, (int)(Math.Max(value, 0.002) * rate))));
		// Under 0.8 ms the click is type 1. Otherwise an evenness below 0.25 gives type 2, and
		// anything else gives type 0.
		int type = value < 0.8e-3 ? 1 : evenness < 0.25 ? 2 : 0;
		// Type 1 gets no decay. For others, 1.25 ms gives 1.25 / 1.15 ≈ 1.09 ms, kept within 1…40
		// ms.
		double? transientDecay = type != 1 ? Math.Clamp(value / 1.15 * 1000, 1, 40) : null;
		double tone = Math.Clamp(type == 2 ? measuredCentroid / 1.8 : measuredCentroid, 500, 12000);
		double levelScale = 1;
		for (int pass = 0; pass < 4; pass++)
		{
			var generated = KickModel.Render(p with
			{
				Click = 1, ClickType = type, ClickTone = tone,
				ClickDecay = transientDecay ?? p.ClickDecay
			}, rate, maxLength, false, true, false);
			var testingPath = ZeroPhase(generated.Select(v => (double)v).ToArray(), rate, ClickBandHz, true);
			double generatedEnergy = 0;
			for (int i = 0; i < frames * frame; i++)
				generatedEnergy += testingPath[i] * testingPath[i];
			if (generatedEnergy <= 0)
				return null;
			// The level matches the rendered click's high-band energy to the measured excess,
			// scaled back by the body gain.
			levelScale = Math.Sqrt(total / generatedEnergy) / Math.Max(gain, 1e-9);
			if (pass == 3)
				break;
			double candidateCentroid = Centroid(testingPath, null, count, rate);
			if (candidateCentroid <= 0)
				break;
			// The tone moves toward the measured centroid by the ratio raised to 0.8. The last of
			// the four passes only measures the level.
			tone = Math.Clamp(tone * Math.Pow(measuredCentroid / candidateCentroid, 0.8), 500, 12000);
		}

		if (levelScale < 0.02) return null;
		return new(Level: Math.Clamp(levelScale, 0, 1), Type: type, Tone: tone, Decay: transientDecay);
	}

	/// <summary>
	/// Scans 96 frequencies spaced evenly from 1500 Hz to the lower of 16 kHz and 0.45 × rate. With
	/// a body, its power is subtracted per frequency, floored at 0. Returns 0 when nothing is left.
	/// </summary>
	private static double Centroid(double[] signal, double[]? body, int count, int rate)
	{
		double last = Math.Min(16000, rate * 0.45);
		double centroid = 0, power = 0;
		for (int i = 0; i < 96; i++)
		{
			double hz = ClickBandHz + (last - ClickBandHz) * i / 95;
			double level = Power(signal, count, hz, rate);
			if (body is not null)
				level = Math.Max(0, level - Power(body, count, hz, rate));
			centroid += hz * level;
			power += level;
		}

		return power > 0 ? centroid / power : 0;
	}

	/// <summary>
	/// Returns the power of one Hann-windowed DFT bin at hz over the first count samples.
	/// </summary>
	private static double Power(double[] signal, int count, double hz, int rate)
	{
		double cosine = 0, sine = 0;
		double angle = 2 * Math.PI * hz / rate;
		for (int i = 0; i < count; i++)
		{
			double value = signal[i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 0.5) / count));
			cosine += value * Math.Cos(angle * i);
			sine += value * Math.Sin(angle * i);
		}

		return cosine * cosine + sine * sine;
	}

	/// <summary>
	/// Returns the median relative change between successive half periods: 0 for a steady tone.
	/// Half periods of 10 and 14 samples give 4 / 12 ≈ 0.33. With fewer than five crossings the
	/// result is 1.
	/// </summary>
	private static double Evenness(double[] signal, int count)
	{
		var edges = new List<double>();
		for (int i = 1; i < count; i++)
		{
			if (signal[i - 1] < 0 != signal[i] < 0)
			{
				double slope = signal[i] - signal[i - 1];
                edges.Add(i - 1 + (Math.Abs(slope) > 1e-30 ? -signal[i - 1] / slope : 0.5));
			}
		}

		if (edges.Count < 5)
			return 1;
		var gaps = new List<double>();
		for (int i = 2; i < edges.Count; i++)
		{
			double previous = edges[i - 1] - edges[i - 2], current = edges[i] - edges[i - 1];
			gaps.Add(Math.Abs(current - previous) / Math.Max((previous + current) / 2, 1e-9));
		}

		gaps.Sort();
		return gaps[gaps.Count / 2];
	}

	/// <summary>The Tune value nearest to <paramref name="tune"/> that is the key's tonic or fifth:
	/// only downwards for a negative direction, only upwards for a positive one, and in either
	/// direction when that finds none.</summary>
	public static (int Tune, bool Fifth) TuneToKey(int tune, int rootNote, int direction = 0)
	{
		// The tonic is taken mod 12 so that a negative root still gives 0…11.
		int tonic = ((rootNote % 12) + 12) % 12;
		int best = -1;
		bool bestFifth = false;
		int bestDistance = int.MaxValue;
		for (int degree = 0; degree < 36; degree++)
		{
			// Degree d stands for note 24 + d, whose pitch class equals d mod 12.
			int pc = (24 + degree) % 12;
			bool fifth = pc == (tonic + 7) % 12;
			if (pc != tonic && !fifth) continue;
			if (direction < 0 && degree > tune) continue;
			if (direction > 0 && degree < tune) continue;
			int distance = Math.Abs(degree - tune);
			// On equal distance the lower degree is kept. Tune 13 in root 0 gives 12 (tonic). With
			// a positive direction it gives 19, a fifth.
			if (distance < bestDistance) { best = degree; bestFifth = fifth; bestDistance = distance; }
		}

		// When the direction finds no candidate, the search repeats in both directions, and then
		// at least one tonic always lies in 0…35.
		return best >= 0 ? (best, bestFifth) : TuneToKey(tune, rootNote, 0);
	}

	private readonly record struct HalfCycle(double Time, double Seconds, double Hz, double Peak,
		double PeakTime);
	private readonly record struct PitchFit(double Tail, double Semitones, double DecayMs,
		double Curve, double Error);
	private readonly record struct AmpFit(double Attack, double Hold, double Decay, double Curve,
		double Level, bool Clip, double Error, double Cost)
	{
		/// <summary>
		/// Clipped, the envelope goes through tanh scaled so that amp 1 with Level 1 maps to 1.
		/// Otherwise it is linear in Level.
		/// </summary>
		public double Envelope(double amp) => Clip
			? Math.Tanh(1.2 * Level * amp) / Math.Tanh(1.2)
			: Level * amp;
	}

	/// <summary>
	/// Decay is null for type 1 clicks, leaving the current ClickDecay in place.
	/// </summary>
	private readonly record struct ClickFit(double Level, int Type, double Tone, double? Decay);
}
