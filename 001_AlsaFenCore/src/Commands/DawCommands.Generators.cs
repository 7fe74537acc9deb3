/*
 * Registers commands for the melody and drum generators, the groove pool and moving mixer insert
 * slots. Each handler reads optional arguments, falls back to defaults, clamps numbers to fixed
 * ranges and passes them to one session method, answering null or a small JSON object with an id.
 * The generator options are built with a with expression on a fresh MelodyOptions or DrumOptions,
 * so any argument left out keeps that record's default value.
 */
namespace AlsaFen.Core.Commands;

using System.Text.Json.Nodes;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

public static partial class DawCommands
{
	// Melody and drum generators, grooves, insert slots.

	private static void RegisterGenerators(CommandRegistry r, DawSession s)
	{
		r.Register(new CommandInfo("clip.generateMelody", "Generate Melody",
			"Replace the notes of a MIDI or pattern clip with a phrase-based melody in a scale (pattern clips use their rows). "
			+ "The same seed gives the same melody.",
			[
				TrackIdParam, ClipIdParam,
				Param("style", CommandParamType.String, "Pop, Synth, House, Trap, Ambient, Bass, RnB or Classical.", false),
				Param("complexity", CommandParamType.Number, "0 simple .. 1 complex.", false),
				Param("loudness", CommandParamType.Number, "0 soft .. 1 loud.", false),
				Param("root", CommandParamType.Integer, "Root pitch class 0..11 (0 = C).", false),
				Param("scale", CommandParamType.String, "Scale: Major, Minor, Dorian, Phrygian, Lydian, Mixolydian, Locrian, "
					+ "HarmonicMinor, MelodicMinor, MajorPentatonic, MinorPentatonic, Blues or Chromatic.", false),
				Param("lowPitch", CommandParamType.Integer, "Lowest MIDI note.", false),
				Param("range", CommandParamType.Integer, "Range in semitones (1..48).", false),
				Param("density", CommandParamType.Number, "0..1 share of occupied steps.", false),
				Param("stepBeats", CommandParamType.Number, "Rhythm grid in beats.", false),
				Param("legato", CommandParamType.Number, "0.1..1 note length to the next note.", false),
				Param("leaps", CommandParamType.Number, "0..1 leap probability.", false),
				Param("seed", CommandParamType.Integer, "1..999999.", false)
			],
			"null", true),
			a =>
			{
				// A fresh options record supplies the default for every argument that is not
				// given.
				var options = new MelodyOptions();
				// An unknown or missing scale or style name falls back to the default instead of
				// failing; parsing ignores case, so "minor" matches Minor.
				var scale = a.Has("scale") && Enum.TryParse<MusicalScaleKind>(a.String("scale"), true, out var big) ? big : options.Scale;
				var style = a.Has("style") && Enum.TryParse<MelodyStyle>(a.String("style"), true, out var big2) ? big2 : options.Style;
				// Every number goes through Clamp with the bounds written here: density cannot go
				// below 0.05, stepBeats runs from a twelfth of a beat up to one beat, and the seed
				// from 1 to 999999.
				s.GenerateMelody(a.Id("trackId"), a.Id("clipId"), options with
				{
					Style = style,
					Complexity = a.Number("complexity", options.Complexity).Clamp(0, 1),
					Loudness = a.Number("loudness", options.Loudness).Clamp(0, 1),
					Root = a.Integer("root", options.Root).Clamp(0, 11),
					Scale = scale,
					LowPitch = a.Integer("lowPitch", options.LowPitch).Clamp(0, 120),
					Range = a.Integer("range", options.Range).Clamp(1, 48),
					Density = a.Number("density", options.Density).Clamp(0.05, 1),
					StepBeats = a.Number("stepBeats", options.StepBeats).Clamp(1.0 / 12, 1),
					Legato = a.Number("legato", options.Legato).Clamp(0.1, 1),
					Leaps = a.Number("leaps", options.Leaps).Clamp(0, 1),
					Seed = a.Integer("seed", options.Seed).Clamp(1, 999999)
				});
				// The command returns no data; the notes are changed inside the session.
				return null;
			});

		r.Register(new CommandInfo("clip.generateDrums", "Generate Drums",
			"Replace the notes of a MIDI or pattern clip with a drum part in a style, like a session drummer: complexity, "
			+ "loudness, fills, swing and kit pieces. On a Drum Rack with sounds the pieces go to its pads by their names; "
			+ "otherwise General MIDI notes.",
			[
				TrackIdParam, ClipIdParam,
				Param("style", CommandParamType.String, "Rock, Pop, Funk, HipHop, House, Trap, Breakbeat, Latin, Techno, "
					+ "Psytrance, Trance, DnB, Garage or Dubstep.", false),
				Param("complexity", CommandParamType.Number, "0 simple .. 1 complex.", false),
				Param("loudness", CommandParamType.Number, "0 soft .. 1 loud.", false),
				Param("fills", CommandParamType.Number, "0..1 fill probability at phrase ends.", false),
				Param("swing", CommandParamType.Number, "0..0.5 odd-step delay.", false),
				Param("kick", CommandParamType.Boolean, "Play kick.", false),
				Param("snare", CommandParamType.Boolean, "Play snare/clap.", false),
				Param("hihat", CommandParamType.Boolean, "Play hi-hats.", false),
				Param("percussion", CommandParamType.Boolean, "Play percussion and toms.", false),
				Param("cymbals", CommandParamType.Boolean, "Play crashes.", false),
				Param("seed", CommandParamType.Integer, "1..999999.", false),
				Param("keepOtherParts", CommandParamType.Boolean, "Regenerate only the parts switched on and keep the notes of the others.", false)
			],
			"null", true),
			a =>
			{
				var options = new DrumOptions();
				// Same fallback as the melody style: an unknown style name keeps the default.
				var style = a.Has("style") && Enum.TryParse<DrumStyle>(a.String("style"), true, out var big) ? big : options.Style;
				// The five kit pieces default to on here and keepOtherParts to off, set as
				// literals rather than taken from the options record; swing is clamped to 0..0.5.
				s.GenerateDrums(a.Id("trackId"), a.Id("clipId"), options with
				{
					Style = style,
					Complexity = a.Number("complexity", options.Complexity).Clamp(0, 1),
					Loudness = a.Number("loudness", options.Loudness).Clamp(0, 1),
					Fills = a.Number("fills", options.Fills).Clamp(0, 1),
					Swing = a.Number("swing", options.Swing).Clamp(0, 0.5),
					Kick = a.Boolean("kick", true),
					Snare = a.Boolean("snare", true),
					HiHat = a.Boolean("hihat", true),
					Percussion = a.Boolean("percussion", true),
					Cymbals = a.Boolean("cymbals", true),
					Seed = a.Integer("seed", options.Seed).Clamp(1, 999999),
					KeepOtherParts = a.Boolean("keepOtherParts", false)
				});
				// The command returns no data; the notes are changed inside the session.
				return null;
			});
	}

	private static void RegisterGrooves(CommandRegistry r, DawSession s)
	{
		// Pool grooves are written in full through GrooveOut, while factory grooves are listed by
		// name only, the names groove.add accepts.
		r.Register(new CommandInfo("groove.list", "List Grooves",
			"The project's Groove Pool, the global amount and the factory grooves.",
			[],
			"{ amount, grooves, factory }", false),
			_ => new JsonObject
			{
				["amount"] = s.Project.GrooveAmount,
				["grooves"] = new JsonArray(s.Project.Grooves.Select(g => (JsonNode)GrooveOut(g)).ToArray()),
				["factory"] = new JsonArray(FactoryGrooves.All.Select(g => (JsonNode)g.Name).ToArray())
			});

		// The session resolves the factory name and returns the new pool id.
		r.Register(new CommandInfo("groove.add", "Add Groove",
			"Add a factory groove to the pool by name.",
			[Param("name", CommandParamType.String, "Factory groove name from groove.list.", required: true)],
			"{ id }", true),
			a => new JsonObject { ["id"] = s.AddGroove(a.String("name")) });

		// Defaults give 16 steps of 0.25 beat, a 4-beat grid; a missing name goes to the session
		// as null.
		r.Register(new CommandInfo("groove.extract", "Extract Groove",
			"Take a groove from a MIDI clip's notes or an audio clip's hits.",
			[
				Param("trackId", CommandParamType.Integer, "Track.", required: true),
				Param("clipId", CommandParamType.Integer, "Clip.", required: true),
				Param("base", CommandParamType.Number, "Step length in beats (default 0.25).", false),
				Param("steps", CommandParamType.Integer, "Steps (default 16).", false),
				Param("name", CommandParamType.String, "Name.", false)
			],
			"{ id }", true),
			a => new JsonObject
			{
				["id"] = s.ExtractGroove(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("base") ?? 0.25,
					a.Has("steps") ? a.Integer("steps") : 16,
					a.Has("name") ? a.String("name") : null)
			});

		// Each field left out is passed as null.
		r.Register(new CommandInfo("groove.update", "Edit Groove",
			"Change a groove's name, base or amounts (0..1; timing up to 1.5).",
			[
				Param("id", CommandParamType.Integer, "Groove.", required: true),
				Param("name", CommandParamType.String, "Name.", false),
				Param("base", CommandParamType.Number, "Step length in beats.", false),
				Param("quantize", CommandParamType.Number, "0..1.", false),
				Param("timing", CommandParamType.Number, "0..1.5.", false),
				Param("random", CommandParamType.Number, "0..1.", false),
				Param("velocity", CommandParamType.Number, "0..1.", false)
			],
			"null", true),
			a =>
			{
				s.UpdateGroove(a.Id("id"),
					a.Has("name") ? a.String("name") : null,
					a.OptionalNumber("base"),
					a.OptionalNumber("quantize"),
					a.OptionalNumber("timing"),
					a.OptionalNumber("random"),
					a.OptionalNumber("velocity"));
				return null;
			});

		// Removal goes through the session, which also takes the groove off the clips that used
		// it.
		r.Register(new CommandInfo("groove.remove", "Remove Groove",
			"Remove a groove from the pool and from the clips that used it.",
			[Param("id", CommandParamType.Integer, "Groove.", required: true)],
			"null", true),
			a => { s.RemoveGroove(a.Id("id")); return null; });

		// The amount is passed as given, with no clamping in this handler.
		r.Register(new CommandInfo("groove.setAmount", "Global Groove Amount",
			"How strongly every groove acts, 0..1.3.",
			[Param("amount", CommandParamType.Number, "0..1.3.", required: true)],
			"null", true),
			a => { s.SetGrooveAmount(a.Number("amount")); return null; });

		r.Register(new CommandInfo("clip.setGroove", "Set Clip Groove",
			"Play a MIDI clip with a groove of the pool; no grooveId — none.",
			[
				Param("trackId", CommandParamType.Integer, "Track.", required: true),
				Param("clipId", CommandParamType.Integer, "MIDI clip.", required: true),
				Param("grooveId", CommandParamType.Integer, "Groove.", false)
			],
			"null", true),
			a =>
			{
				// Leaving out grooveId passes null, which clears the clip's groove.
				s.SetClipGroove(a.Id("trackId"), a.Id("clipId"), a.Has("grooveId") ? a.Id("grooveId") : null);
				return null;
			});

		// Writes the groove into the clip's notes and then takes it off the clip.
		r.Register(new CommandInfo("clip.commitGroove", "Commit Groove",
			"Write the clip's groove into its notes and take the groove off.",
			[
				Param("trackId", CommandParamType.Integer, "Track.", required: true),
				Param("clipId", CommandParamType.Integer, "MIDI clip.", required: true)
			],
			"null", true),
			a => { s.CommitClipGroove(a.Id("trackId"), a.Id("clipId")); return null; });
	}

	/// <summary>
	/// Only one slot command is registered here, insert.transfer.
	/// </summary>
	private static void RegisterInsertSlots(CommandRegistry r, DawSession s)
	{
		// slot is a 0-based logical position and copy defaults to false; the reply carries the
		// device id the session returns.
		r.Register(new CommandInfo("insert.transfer", "Move Insert Slot",
			"Move or copy to an exact mixer slot. Within a channel occupied slots swap; cross-channel drops insert without deleting effects.",
			[
				TrackIdParam,
				Param("deviceId", CommandParamType.Integer, "Device.", required: true),
				Param("toTrackId", CommandParamType.Integer, "Destination.", required: true),
				Param("slot", CommandParamType.Integer, "Logical slot (0-based).", required: true),
				Param("copy", CommandParamType.Boolean, "Copy.", required: false)
			],
			"{ deviceId }", true),
			a => new JsonObject { ["deviceId"] = s.TransferInsertSlot(a.Id("trackId"), a.Id("deviceId"),
				a.Id("toTrackId"), a.Integer("slot"), a.Boolean("copy", false)) });
	}
}
