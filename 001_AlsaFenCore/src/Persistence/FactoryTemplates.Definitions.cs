/*
 * Lists the five factory project templates in a fixed order. Each entry goes through Make with a
 * slug, display name, description, tempo, track count and the builder that assembles the project.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class FactoryTemplates
{
	/// <summary>
	/// Find walks this list in order, and each id becomes "factory:" plus the slug, so "default"
	/// matches DefaultId.
	/// </summary>
	public static IReadOnlyList<FactoryTemplate> All { get; } =
	[
		Make("default", "Default Set", "Two MIDI and two audio tracks, 120 BPM — the built-in new project.",
			120, 4, DefaultSet),
		Make("electronic-basic", "Electronic Basic",
			"Drums, bass, chords, lead and pad with Reverb and Delay returns and a glued, limited master. 124 BPM.",
			124, 8, ElectronicBasic),
		Make("psytrance-145", "Psytrance 145",
			"Kick, bass, two leads, atmosphere and FX, reverb/delay/space returns, master chain with Loudness Meter. 145 BPM in E minor.",
			145, 8, Psytrance),
		Make("recording", "Recording",
			"Vocal, guitar, bass and keys inputs with a drum group, room and plate returns, metronome with one bar count-in.",
			120, 8, Recording),
		Make("podcast", "Podcast",
			"Two voice tracks with gate, de-esser and leveler, music and jingle tracks, master at the podcast loudness target.",
			120, 4, Podcast),
	];
}
