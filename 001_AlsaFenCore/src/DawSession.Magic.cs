/*
 * Applies the Magic Wand to notes and automation. GrowPattern writes generated notes into a
 * step-pattern clip, either growing the pattern to cover the range or baking it to plain MIDI when
 * the pattern cannot hold them. AutomationMagicWand takes the points that PreviewAutomationWand
 * continues from a lane and merges them into that lane as one undo group.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
	private IReadOnlyList<int> GrowPattern(ulong trackId, ulong clipId, double start, double end, IReadOnlyList<GeneratedNote> generated)
	{
		var clip = RequireMidiClip(trackId, clipId);
		var pattern = clip.Pattern;
		var stepBeats = pattern.StepBeats;
		// The count is at least the current step count. The 1e-9 stops an exact end from rounding
		// up: an end of 4 with 0.25-beat steps needs 16 steps, not 17.
		var needs = Math.Max(pattern.Steps, (int)Math.Ceiling(end / stepBeats - 1e-9));
		var firstStep = (int)Math.Round(start / stepBeats);
		// When the pattern would exceed 128 steps, has a phase, starts at a negative step or has
		// an uneven grid, it is baked to MIDI, and the generated notes replace the notes that
		// start in the range.
		if (needs > 128 || pattern.Phase != 0 || firstStep < 0 || !pattern.HasUniformGrid)
		{
			UpdateClip(trackId, clipId, _ => PatternModel.Bake(clip), "Convert Pattern to MIDI");
			var selected = RequireMidiClip(trackId, clipId).Notes.Where(n => n.Start >= start - 1e-9 && n.Start < end - 1e-9).Select(n => n.Id).ToList();
			return ReplaceToolNotes(trackId, clipId, selected, 
				generated.Select(n => (n.Pitch, n.Start, n.Duration, n.Velocity)).ToList(), MagicWandLabel);
		}
		var rows = pattern.Rows;
		// Notes from firstStep up to the range end are dropped here, so the generated notes replace
		// that part of the pattern.
		var withExisting = clip.Notes.Where(n => pattern.Step(n) < firstStep || pattern.Step(n) * stepBeats >= end - 1e-9).ToList();
		var nextId = clip.NextNoteId;
		// If the range starts past the pattern's end, the old loop is repeated into the gap with
		// fresh ids: with 16 steps and firstStep 20, steps 0 to 3 are copied into steps 16 to 19.
		for (var step = pattern.Steps; step < firstStep; step++)
			foreach (var note in clip.Notes.Where(n => pattern.Step(n) == step % pattern.Steps))
				withExisting.Add(note with { Id = nextId++, Start = step * stepBeats });
		var addedIds = new List<int>();
		foreach (var generatedNote in generated.OrderBy(n => n.Start).ThenBy(n => n.Pitch))
		{
			var step = (int)Math.Round(generatedNote.Start / stepBeats);
			// Notes that fall outside the range or past the grown length are dropped. A new pitch
			// adds a row, up to 32 rows; after that, notes of new pitches are skipped.
			if (step < firstStep || step >= needs)
				continue;
			if (!rows.Any(r => r.Pitch == generatedNote.Pitch))
			{
				if (rows.Count >= 32)
					continue;
				rows = rows.Add(new(generatedNote.Pitch, NoteModel.Name(generatedNote.Pitch)));
			}
			var match = withExisting.FindIndex(c => c.Pitch == generatedNote.Pitch && (int)Math.Round(c.Start / stepBeats) == step);
			// Each note is snapped to its step, its duration is clamped to between 1/128 beat and
			// one step, and its velocity to 1..127. A note on an occupied cell keeps that cell's
			// id and replaces it only if it is louder, and only new ids are returned.
			var snapped = new NoteModel(match >= 0 ? withExisting[match].Id : nextId, generatedNote.Pitch,
				step * stepBeats, Math.Clamp(generatedNote.Duration, 0.0078125, stepBeats),
				Math.Clamp(generatedNote.Velocity, 1, 127));
			if (match >= 0)
			{
				if (generatedNote.Velocity > withExisting[match].Velocity)
					withExisting[match] = snapped;
			}
			else
			{
				withExisting.Add(snapped);
				addedIds.Add(nextId++);
			}
		}
		var grown = pattern with { Steps = needs, Rows = rows };
		var edited = clip with
		{
			NextNoteId = nextId,
			Length = Math.Max(clip.Length, end),
			Pattern = grown,
			Notes = [.. withExisting.OrderBy(c => c.Start).ThenBy(c => c.Pitch)]
		};
		grown.Validate(edited);
		if (Math.Abs(edited.Length - clip.Length) > 1e-9)
			PlaceClip(trackId, edited, MagicWandLabel);
		else
			UpdateClip(trackId, clipId, _ => edited, MagicWandLabel);
		return addedIds;
	}

	public AutomationWandResult PreviewAutomationWand(ulong trackId, AutomationTarget target, double start, double end,
		int seed = 1, double strength = 0.5)
	{
		if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end - start < 0.0078125
			|| end - start > 4096)
			throw new ArgumentException("The Magic Wand range must be a positive span of at most 4096 beats.");
		if (!double.IsFinite(strength) || strength is < 0 or > 1)
			throw new ArgumentException("Strength must be 0..1.");
		var (minimum, maximum, logarithmic) = AutomationRange(trackId, target);
		var time = Project.TimeSignature;
		// The bar length is passed in beats, so 6/8 gives 3. A missing lane continues from no
		// points.
		return AutomationWand.Continue(FindLane(trackId, target)?.Points ?? [], start, end,
			time.Numerator * 4d / time.Denominator, minimum, maximum, logarithmic, seed, strength,
			Project.Markers.Select(m => m.Start).ToList())
			?? throw new ArgumentException("Magic Wand continues an envelope: add automation points before the range first.");
	}

	public AutomationWandResult AutomationMagicWand(ulong trackId, AutomationTarget target, double start, double end,
		int seed = 1, double strength = 0.5)
	{
		// Previewing first runs the validation and can throw before the undo group opens.
		var result = PreviewAutomationWand(trackId, target, start, end, seed, strength);
		using var group = BeginUndoGroup(MagicWandLabel);
		SetAutomationPoints(trackId, target,
			AutomationWand.Merge(FindLane(trackId, target).Points, start, end, result.Points), MagicWandLabel);
		return result;
	}
}
