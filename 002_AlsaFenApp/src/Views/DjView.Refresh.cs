/*
 * Writes the DJ session's state back into the DJ view's controls. Refresh sets the _sync flag,
 * rebuilds the clip choices only when the project object itself has changed, refreshes both decks,
 * then sets the shared crossfader, headphone and layout controls; _sync is cleared in a finally
 * block even if a step throws. RefreshDeck combines the deck's stored settings (the model) with
 * its live readout from the session (position, length, tempo, peak) to fill texts, lit classes and
 * the three waveform displays. It ends by recording in _loadedKeys which track and scene each deck
 * showed.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public sealed partial class DjView
{
	/// <summary>
	/// Writes the model back into every control: the clip choices, and per deck the clip, the
	/// clock, the tempo, the lit buttons, the knobs, the hot cues and the waveforms; then the
	/// crossfader, the headphones and the layout tabs. Runs under <see cref="_sync"/>, so the
	/// controls' change handlers send nothing back.
	/// </summary>
	private void Refresh()
	{
		_sync = true;
		try
		{
			// With no view model only the text fields of both decks are blanked; knobs, buttons
			// and waveforms keep what they last showed.
			if (_vm is not { } vm)
			{
				for (var deck = 0; deck < 2; deck++)
				{
					_clipNames[deck].Text = "";
					_remaining[deck].Text = _elapsed[deck].Text = _pitch[deck].Text = _beats[deck].Text = "";
				}
				return;
			}
			var session = vm.Session;
			// Choices come first because RefreshDeck looks the loaded clip up in _choices.
			RefreshChoices(session.Project);
			for (var deck = 0; deck < 2; deck++) RefreshDeck(vm, deck);
			_cross.Value = session.DjCrossfader;
			_phoneMix.Value = session.DjPhonesMix;
			_phoneGain.Value = session.DjPhonesGain;
			_autoGainOn.Classes.Set("on", session.DjAutoGain);
			// Both layout tabs are lit from one flag, so exactly one of them is on.
			_splitTab.Classes.Set("on", !vm.DjStackedWaves);
			_stackTab.Classes.Set("on", vm.DjStackedWaves);
		}
		finally { _sync = false; }
	}

	/// <summary>The enabled audio clips of the Session, rebuilt when the project changes.</summary>
	private void RefreshChoices(Project project)
	{
		// Reference equality: a different Project object triggers a rebuild, but edits made inside
		// the same project object do not.
		if (ReferenceEquals(project, _sourceProject)) return;
		_sourceProject = project;
		var scenes = project.Scenes;
		// One choice per track and scene whose slot holds an enabled audio clip, tracks outer and
		// scenes inner, labelled "Track · Scene · Clip".
		_choices = [.. from track in project.Tracks
		               from scene in scenes
		               where track.SessionClips.TryGetValue(scene.Id, out var slot) && slot.Clip is AudioClipModel { Enabled: true }
		               let clip = track.SessionClips[scene.Id].Clip
		               select new Choice(track.Id, scene.Id, $"{track.Name} · {scene.Name} · {clip.Name}", clip.Name)];
		// A choice that no longer exists is dropped; the playlist follows the new project.
		for (var deck = 0; deck < 2; deck++)
			if (_selected[deck] is { } chosen && !_choices.Contains(chosen)) _selected[deck] = null;
		// Each track that has at least one choice, in first-seen order; a track missing from the
		// project gets an empty name.
		var tracks = _choices.Select(c => c.Track).Distinct()
			.Select(id => new TrackChoice(id, project.FindTrack(id)?.Name ?? "")).ToList();
		for (var d = 0; d < 2; d++)
		{
			var keep = (_playlistTracks[d].SelectedItem as TrackChoice)?.Id;
			_playlistTracks[d].ItemsSource = tracks;
			// Keeps the deck's previous track if it is still listed, else deck 0 takes the first
			// track and deck 1 the second, else the first; with no tracks the selection is null.
			_playlistTracks[d].SelectedItem = tracks.FirstOrDefault(t => t.Id == keep) ?? tracks.ElementAtOrDefault(d) ?? tracks.FirstOrDefault();
		}
		RebuildPlaylist();
	}

	private void RefreshDeck(MainViewModel vm, int deck)
	{
		var session = vm.Session;
		// model holds the deck's settings, state the live playback readout.
		var model = session.DjDecks[deck];
		var state = session.GetDjState(deck);
		var clip = model.Clip;

		// The loaded clip is the default choice of its deck.
		if (clip is not null && _selected[deck] is null)
			_selected[deck] = _choices.FirstOrDefault(c => c.Track == model.TrackId && c.Scene == model.SceneId);
		_sourcePick[deck].Content = _selected[deck]?.Label ?? "Choose a Session clip…";
		_load[deck].IsEnabled = _selected[deck] is not null;
		_clipNames[deck].Text = clip?.Name ?? "No clip loaded";
		_waveTitles[deck].Text = clip?.Name ?? "";

		// The clock counts source time, so a tempo change does not change the remaining time.
		double Seconds(double beat) => clip?.PlaybackSourceSeconds(beat, model.SourceTempo) ?? 0;
		// Nothing loaded gives zero for both, and the clock fields show a dash or stay blank.
		var elapsed = state.Loaded ? Seconds(state.Beat) : 0;
		var total = state.Loaded ? Seconds(state.Length) : 0;
		// Remaining is total minus elapsed: a 200 s clip at 80 s shows a minus sign before the
		// clock of 120 s.
		_remaining[deck].Text = state.Loaded ? "−" + Clock(total - elapsed) : "—";
		_elapsed[deck].Text = state.Loaded ? Clock(elapsed) : "";
		_waveTimes[deck].Text = state.Loaded ? Clock(elapsed) + " / −" + Clock(total - elapsed) : "";
		// Falls back to the source tempo when nothing is loaded or the live tempo is not positive.
		var tempo = state.Loaded && state.Tempo > 0 ? state.Tempo : model.SourceTempo;
		_tempoBox[deck].Value = tempo;
		// Tempo 126 over source 120 gives (1.05 − 1) · 100 = "+5.0 %"; negatives use the "−" sign,
		// zero shows "0.0 %", and a source tempo of zero leaves the text empty.
		_pitch[deck].Text = model.SourceTempo > 0
			? ((tempo / model.SourceTempo - 1) * 100).ToString("+0.0;−0.0;0.0", CultureInfo.InvariantCulture) + " %"
			: "";
		// Bar.beat in 4/4: music position 9.5 gives floor(9.5 / 4) + 1 = 3 and floor(9.5 % 4) + 1
		// = 2, so "3.2".
		var music = model.Grid.Music(state.Beat);
		_beats[deck].Text = state.Loaded
			? $"{Math.Floor(music / 4) + 1:0}.{Math.Floor(music % 4) + 1:0}"
			: "";

		// Lit buttons.
		_playIcons[deck].Kind = state.Playing ? IconKind.Pause : IconKind.Play;
		_activators[deck].Classes.Set("on", state.Playing);
		_play[deck].Classes.Set("on", state.Playing);
		// Cue is lit while a clip is loaded but paused.
		_cue[deck].Classes.Set("on", state.Loaded && !state.Playing);
		_syncButtons[deck].Classes.Set("on", session.IsDjSynced(deck));
		// The loop button is lit if either the live state or the stored setting has a loop.
		_loops[deck].Classes.Set("on", state.Loop || model.Loop);
		_quantize[deck].Classes.Set("on", model.Quantize);
		_phones[deck].Classes.Set("on", model.Cue);
		_keylock[deck].Classes.Set("on", model.Keylock);
		_keylock[deck].IsEnabled = session.CanDjKeylock(deck);
		// Empty button slots are skipped; the regrid and marker buttons follow what the session
		// allows for this deck.
		foreach (var button in _grid[deck]) if (button is not null) button.IsEnabled = session.CanDjRegrid(deck);
		foreach (var button in _markerButtons[deck]) if (button is not null) button.IsEnabled = session.CanDjTempoMarkers(deck);
		// Stops at the shorter of the two lists; sizes match within 1e-9 to absorb floating-point
		// error.
		for (var i = 0; i < _loopSizes[deck].Length && i < LoopSizes.Count; i++)
			_loopSizes[deck][i]?.Classes.Set("on", Math.Abs(model.LoopSize - LoopSizes[i]) < 1e-9);

		// Knobs and faders.
		_eq[deck][0].Value = model.Low;
		_eq[deck][1].Value = model.Mid;
		_eq[deck][2].Value = model.High;
		_eq[deck][3].Value = model.Trim;
		// A kill button is lit while its band has an entry in _killed.
		for (var band = 0; band < 3; band++) _kills[deck][band]?.Classes.Set("on", _killed[deck][band] is not null);
		_filter[deck].Value = model.Filter;
		_fxWet[deck].Value = model.FxWet;
		_fxAmount[deck].Value = model.FxAmount;
		// Falls back to the effect's enum text and the caption "Amount" when the matched entry has
		// no name or secondary caption.
		var fx = FxChoices.FirstOrDefault(f => f.Type == model.Fx);
		_fxPick[deck].Content = fx.Name ?? model.Fx.ToString();
		_fxAmountCaption[deck].Text = fx.Secondary ?? "Amount";
		_volumes[deck].Value = model.Volume;
		_meters[deck].Push(state.Peak);
		// Only set with a clip and tempo markers; otherwise the box keeps its last value.
		if (clip is not null && model.Markers.Count > 0)
			_segmentBpm[deck].Value = model.Grid.Bpm(state.Beat);

		// Hot cues: a stored point shows its time.
		for (var p = 0; p < _points[deck].Length; p++)
		{
			// Slots past the stored points count as unset; a set point shows its time on the same
			// source-time clock as the deck.
			var beat = p < model.Points.Count ? model.Points[p] : null;
			_points[deck][p]?.Classes.Set("set", beat is not null);
			if (_pointTimes[deck][p] is { } time) time.Text = beat is { } b ? Clock(Seconds(b)) : "";
		}

		// The waveforms follow the deck.
		var waveform = clip is AudioClipModel audio && !string.IsNullOrEmpty(audio.FilePath) ? vm.Waveforms.Get(audio.FilePath) : null;
		// The split wave, stacked wave and overview get the same inputs and redraw; the waveform
		// is null when the clip has no audio file path.
		foreach (var display in new DjDeckDisplay[] { _waves[deck], _stackedWaves[deck], _overviews[deck] })
		{
			display.Model = model;
			display.Position = state.Beat;
			display.Length = state.Length;
			display.Playing = state.Playing;
			display.Waveform = waveform;
			display.InvalidateVisual();
		}
		// Records which track and scene this refresh showed for the deck.
		_loadedKeys[deck] = (model.TrackId, model.SceneId);
	}
}
