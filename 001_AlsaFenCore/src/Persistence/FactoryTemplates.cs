/*
 * Builds factory project templates by running a builder against a live DawSession. Each builder
 * creates tracks, devices, sends and settings only through session calls, using Kit as a thin
 * helper. Tempo is not set by the builders; it travels in the FactoryTemplate record next to the
 * Build delegate. Within a builder, return tracks are made first, because sends need a return id
 * that already exists.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Curated starting sets. Each builds a complete project through the public API, so what ships is
/// exactly what a user would get by assembling it themselves.
/// </summary>
public sealed record FactoryTemplate(TemplateInfo Info, double Tempo, Action<DawSession> Build);

public static partial class FactoryTemplates
{
	public const string DefaultId = "factory:default";

	/// <summary>
	/// Linear scan by exact id; yields null when no template matches.
	/// </summary>
	public static FactoryTemplate Find(string id) => All.FirstOrDefault(t => t.Info.Id == id);

	/// <summary>
	/// The stored id is always "factory:" plus the slug, the kind is always Project, and tracks is
	/// passed through as given.
	/// </summary>
	private static FactoryTemplate Make(string slug, string name, string description, double tempo, int tracks,
		Action<DawSession> build) =>
		new(new TemplateInfo("factory:" + slug, name, TemplateKind.Project, true, description, tracks, false),
			tempo, build);

	/// <summary>
	/// Captures the session once; every helper below acts on it right away, so the order of calls
	/// is the order of tracks and devices.
	/// </summary>
	private sealed class Kit(DawSession s)
	{
		public ulong Midi(string name, int color, string instrument, string preset = null, ulong? parent = null)
		{
			var id = Track(TrackType.Midi, name, color, parent);
			// Only calls SetInstrument when the new track's instrument type differs or there is
			// none, so a matching default is kept.
			if (s.Project.FindTrack(id).Instrument?.Type != instrument) s.SetInstrument(id, instrument);
			// Passes device 0 for the instrument's preset; a null preset name changes nothing.
			Preset(id, 0, instrument, preset);
			return id;
		}

		public ulong Audio(string name, int color, int? mono = null, ulong? parent = null)
		{
			var id = Track(TrackType.Audio, name, color, parent);
			// A null channel leaves the track's input as created; otherwise input m is set with a
			// second argument of 1.
			if (mono is { } m) s.SetTrackInput(id, m, 1);
			return id;
		}

		public ulong Group(string name, int color) => Track(TrackType.Group, name, color);

		/// <summary>A return carries its device's dry/wet back to wet: being reachable by a send is what
		/// makes a send audible, and a 100%-wet mix is the right answer for most return effects.</summary>
		public ulong Return(string name, int color, string type, string preset)
		{
			var id = Track(TrackType.Return, name, color);
			var device = s.AddDevice(id, type);
			Preset(id, device, type, preset);
			// Runs after the preset, so mix is forced to 1 even if the preset stored another
			// value; devices without a "mix" parameter are left alone.
			if (s.DeviceParameters(id, device).Any(p => p.Id == "mix")) s.SetDeviceParam(id, device, "mix", 1d);
			return id;
		}

		public void Fx(ulong track, string type, string preset) => Preset(track, s.AddDevice(track, type), type, preset);

		/// <summary>
		/// Targets track id 0, which these templates use as the master; devices stack in call
		/// order.
		/// </summary>
		public void Master(string type, string preset) => Fx(0, type, preset);

		public void Send(ulong track, ulong returnId, double db) => s.SetSend(track, returnId, db);

		private ulong Track(TrackType type, string name, int color, ulong? parent = null)
		{
			var project = s.Project;
			// Returns get no position; a child goes just after the last track of its parent's
			// subtree; anything else goes at ReturnsStart. Example: a group at index 2 with one
			// child at 3 puts the next child at 4.
			int? position = type is TrackType.Return ? null : parent is { } p
				? project.IndexOfTrack(project.Subtree(p)[^1].Id) + 1
				: project.ReturnsStart;
			var id = s.CreateTrack(type, position);
			s.RenameTrack(id, name);
			s.SetTrackColor(id, TrackColors.ForIndex(color));
			// Output is routed to the parent only after the track exists and is placed.
			if (parent is { } parentId) s.SetTrackOutput(id, parentId);
			return id;
		}

		private void Preset(ulong track, ulong device, string type, string name)
		{
			if (name is null) return;
			// Matches only non-user presets by exact name; a missing name silently leaves device
			// defaults.
			var factory = s.PresetsFor(type).FirstOrDefault(p => p.Name == name && !p.IsUser);
			if (factory is not null) s.ApplyDevicePreset(track, device, factory.Id);
		}
	}

	#region The five

	private static void DefaultSet(DawSession s)
	{
		var kit = new Kit(s);
		// No presets and no returns: two synth MIDI tracks and two audio tracks with default
		// inputs.
		kit.Midi("1-MIDI", 0, "synth");
		kit.Midi("2-MIDI", 1, "synth");
		kit.Audio("3-Audio", 2);
		kit.Audio("4-Audio", 3);
	}

	private static void ElectronicBasic(DawSession s)
	{
		var kit = new Kit(s);
		var reverb = kit.Return("Reverb", 9, "reverb", "Large Hall");
		var delay = kit.Return("Delay", 10, "delay", "Dotted Eighth");

		var drums = kit.Group("Drums", 0);
		var kick = kit.Midi("Kick", 0, "synth", "Synth Kick", drums);
		kit.Fx(kick, "saturation", "Kick Thump");
		var snare = kit.Midi("Snare", 1, "synth", "Noise Snare", drums);
		var hats = kit.Midi("Hats", 2, "synth", "Closed Hat", drums);
		// The glue goes on the group after its three children exist, so it sits on the summed drum
		// bus.
		kit.Fx(drums, "glue", "Psy Drum Bus");
		kit.Send(snare, reverb, -14d);
		kit.Send(hats, delay, -20d);

		var bass = kit.Midi("Bass", 3, "synth", "Moog-Style Bass");
		kit.Fx(bass, "compressor", null);

		var chords = kit.Midi("Chords", 4, "wavetable");
		kit.Fx(chords, "chorus", "Slow Ensemble");
		kit.Send(chords, reverb, -12d);

		var lead = kit.Midi("Lead", 5, "synth", "Sync-Style Scream");
		kit.Send(lead, delay, -12d);
		kit.Send(lead, reverb, -16d);

		var pad = kit.Midi("Pad", 6, "strata");
		kit.Send(pad, reverb, -8d);

		// Glue is added before the limiter, so the limiter is last on the master chain.
		kit.Master("glue", "Gentle Master Bus");
		kit.Master("limiter", "Master Safety");

		s.SetTimeSignature(4, 4);
		s.SetScale(MusicalScaleKind.Minor);
		s.SetRootNote(9);
	}

	private static void Psytrance(DawSession s)
	{
		var kit = new Kit(s);
		var reverb = kit.Return("Reverb", 9, "reverb", "Large Hall");
		var delay = kit.Return("Delay", 10, "delay", "Dotted Eighth");
		var space = kit.Return("Space", 11, "blackhole", "Psy Breakdown Space");

		var kick = kit.Midi("Kick", 0, "synth", "Synth Kick");
		kit.Fx(kick, "saturation", "Kick Thump");
		kit.Fx(kick, "limiter", "Kick Peak Catch");

		var bass = kit.Midi("Bass", 1, "synth", "Rubber Bass");
		kit.Fx(bass, "saturation", "Psy Bass Grit");
		kit.Fx(bass, "glue", "Kick and Bass Lock");

		var hats = kit.Midi("Hats", 2, "synth", "Closed Hat");
		kit.Fx(hats, "flanger", "2-Bar Hat Sweep");
		kit.Send(hats, delay, -22d);

		var lead = kit.Midi("Lead", 3, "synth", "Sync-Style Scream");
		kit.Fx(lead, "chorus", "Psy Lead Chorus");
		kit.Fx(lead, "phaser", "Liquid Lead");
		kit.Send(lead, delay, -10d);
		kit.Send(lead, reverb, -14d);

		var lead2 = kit.Midi("Lead 2", 4, "wavetable");
		kit.Fx(lead2, "graindelay", "Psy Octave Throw");
		kit.Send(lead2, space, -12d);

		var atmos = kit.Midi("Atmos", 5, "strata");
		kit.Send(atmos, reverb, -6d);
		kit.Send(atmos, space, -10d);

		var fx = kit.Audio("FX", 6);
		kit.Fx(fx, "freqshift", "Psy Barber Sweep");
		kit.Send(fx, reverb, -10d);

		var vocalShots = kit.Audio("Vocal Shots", 7);
		kit.Send(vocalShots, delay, -8d);

		// Four master devices in order, ending with the loudness meter after the limiter.
		kit.Master("eq8", null);
		kit.Master("glue", "Gentle Master Bus");
		kit.Master("limiter", "Psytrance Master");
		kit.Master("loudnessmeter", "Club Promo");

		s.SetScale(MusicalScaleKind.Minor);
		s.SetRootNote(4);

		// Bar numbers are multiplied by four before AddMarker, so Drop at bar 64 is passed as 256.
		foreach (var (name, bar) in new[]
		         {
			         ("Intro", 0), ("Build", 32), ("Drop", 64), ("Break", 128), ("Drop 2", 160), ("Outro", 224)
		         })
			s.AddMarker(name, bar * 4, 0d);
	}

	private static void Recording(DawSession s)
	{
		var kit = new Kit(s);
		var room = kit.Return("Room", 9, "reverb", "Medium Room");
		var plate = kit.Return("Plate", 10, "reverb", "Vocal Plate");

		var vocal = kit.Audio("Vocal", 0, 0);
		kit.Fx(vocal, "eq8", null);
		kit.Fx(vocal, "compressor", "Vocal Leveler");
		kit.Send(vocal, plate, -12d);

		var guitar = kit.Audio("Guitar", 1, 1);
		kit.Fx(guitar, "amp", null);
		kit.Send(guitar, room, -16d);

		var bass = kit.Audio("Bass DI", 2, 1);
		kit.Fx(bass, "compressor", null);

		var drums = kit.Group("Drums", 3);
		// Each drum track gets its own input channel (2, 3, 4), shares color 3, outputs to the
		// Drums group and sends to Room at -18 dB.
		foreach (var (name, input) in new[] { ("Kick In", 2), ("Snare", 3), ("Overheads", 4) })
		{
			var track = kit.Audio(name, 3, input, drums);
			kit.Send(track, room, -18d);
		}
		kit.Fx(drums, "glue", "Psy Drum Bus");

		var keys = kit.Midi("Keys", 4, "fmsynth");
		kit.Send(keys, room, -16d);

		kit.Master("limiter", "Master Safety");

		// Metronome on with a null second argument, plus a count-in of 1.
		s.SetMetronome(true, null);
		s.SetCountIn(1);
	}

	private static void Podcast(DawSession s)
	{
		var kit = new Kit(s);
		// Host and Guest get identical chains in this order: gate, then de-esser, then compressor.
		foreach (var (name, color, input) in new[] { ("Host", 0, 0), ("Guest", 1, 1) })
		{
			var voice = kit.Audio(name, color, input);
			kit.Fx(voice, "gate", "Vocal Breath Gate");
			kit.Fx(voice, "dynamiceq", "Bright Vocal De-Ess");
			kit.Fx(voice, "compressor", "Vocal Leveler");
		}

		var music = kit.Audio("Music", 4);
		// Music sits 6 dB lower than Jingles, so jingles cut through more when both play.
		s.SetTrackVolume(music, -12d);
		var jingles = kit.Audio("Jingles", 5);
		s.SetTrackVolume(jingles, -6d);

		// The limiter comes before the loudness meter, so the meter reads the limited signal.
		kit.Master("limiter", "True Headroom");
		kit.Master("loudnessmeter", "Podcast");
	}

	#endregion
}
