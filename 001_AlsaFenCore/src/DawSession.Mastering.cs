using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
	/// <summary>The Master's capture ring, shared by the Record panel and the Mastering Assistant.</summary>
	public MasterRecorder MasterRecorder => _masterRecorder ??= new(_engine);
	/// <summary>
	/// False until the recorder is first created; reading this never creates it.
	/// </summary>
	public bool MasterCaptureRunning => _masterRecorder?.Running ?? false;
	/// <summary>Single-writer forwarders: the UI thread polls the recorder's rings.</summary>
	public void PollMasterCapture() => _masterRecorder?.Poll();

	/// <summary>Writes the frozen capture's selection to `folder` as a WAV:
	/// `Master — {root} — {tempo} BPM`, `(n)` on collision.</summary>
	public Task<string> SaveMasterCaptureAsync(double from, double to, string folder)
	{
		var frozen = MasterRecorder.Frozen ?? throw new InvalidOperationException("Freeze a capture selection first.");
		// Range is called for its validation only, so a bad selection throws before the folder is
		// created or a file is opened.
		frozen.Range(from, to); // checks the selection before touching the disk
		// RootNote indexes this table, so it has to stay within 0..11.
		var keys = new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
		var name = $"Master — {keys[Project.RootNote]} — {Project.Tempo.ToString("0.##", CultureInfo.InvariantCulture)} BPM";
		return Task.Run(() =>
		{
			folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(folder);
			for (var n = 1; ; n++)
			{
				var path = Path.Combine(folder, name + (n == 1 ? "" : $" ({n})") + ".wav");
				FileStream output;
				// CreateNew makes claiming a name atomic: a file already there throws instead of
				// being overwritten.
				try { output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
				catch (IOException) when (File.Exists(path)) { continue; } // the name is taken: next suffix
				try
				{
					using (output)
					{
						frozen.WriteWav(output, from, to);
						output.Flush(flushToDisk: true);
					}
					return path;
				}
				catch
				{
					// A partly written file is deleted so it never looks like a finished capture.
					output.Dispose();
					File.Delete(path);
					throw;
				}
			}
		});
	}

	/// <summary>Saves and imports the selection as one undoable edit, only while the captured
	/// arrangement stays the current one.</summary>
	public async Task<(ulong TrackId, ulong ClipId)> InsertMasterCaptureAsync(double from, double to, double start, ulong? trackId = null)
	{
		if (!double.IsFinite(start) || start < 0) throw new ArgumentException("Invalid Arrangement position.");
		var folder = RecordFolder;
		// The generation is read before the await; ResetMasterCapture bumps it, so a project
		// change during the save stops the import.
		var generation = _captureProjectGeneration;
		var path = await SaveMasterCaptureAsync(from, to, folder);
		if (generation != _captureProjectGeneration)
			throw new InvalidOperationException("The project changed during capture insertion.");
		using var group = BeginUndoGroup("Insert Master Capture");
		return ImportAudio(path, start, trackId);
	}
	private void ResetMasterCapture()
	{
		_captureProjectGeneration++;
		_masterRecorder?.Clear();
	}

	/// <summary>The Mastering Assistant's chain on the Master track, grouped in <see cref="MasteringRackName"/>
	/// so the whole chain bypasses and removes as one unit. Null until first run.</summary>
	public DeviceRackModel? MasteringRack => Project.Master.Racks.Find(r => r.Name == MasteringRackName && r.ParentRackId is null);
	public bool IsMasteringRunning { get; private set; }
	/// <summary>0..1 while the Mastering Assistant runs; null otherwise.</summary>
	public double? MasteringProgress { get; private set; }

	/// <summary>The arrangement's end: latest clip end across all tracks, 0 when empty.</summary>
	public double MasteringEnd => EndOf(Project);

	/// <summary>
	/// Max over an empty sequence would throw; DefaultIfEmpty makes an empty arrangement end at 0.
	/// </summary>
	private static double EndOf(Project project) =>
		project.Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0.0).Max();

	/// <summary>The reference's loudness target: its integrated LUFS and True Peak ceiling, each clamped
	/// to what the maximizer can deliver, labelled `The reference`. Measured again when the auto-mix
	/// listening is stale; null without a finite loudness.</summary>
	public LoudnessMeterLayout.Target? MasteringReferenceTarget()
	{
		var listened = AutoMix?.Listening.Reference;
		// A stale listening is measured again rather than reused.
		var reference = listened is not null && !AutoMix!.Stale ? listened : MeasureAutoMixReference(default);
		if (reference is null || !double.IsFinite(reference.Lufs)) return null;
		// A reference without a finite true peak falls back to a -1 dB ceiling.
		var truePeak = double.IsFinite(reference.TruePeakDb) ? reference.TruePeakDb : -1d;
		// LUFS is clamped to -24..-6 and the ceiling to -2..-0.1 dB, each rounded to 0.1.
		return new LoudnessMeterLayout.Target(reference.Name, Math.Round(Math.Clamp(reference.Lufs, -24d, -6d), 1),
			Math.Round(Math.Clamp(truePeak, -2d, -0.1), 1), "The reference");
	}

	/// <summary>Listens to the arrangement without the chain, plans the chain for the chosen (or a custom)
	/// target, renders again to settle the maximizer's threshold and installs the chain as one undo step.</summary>
	public async Task<MasteringResult> RunMasteringAssistantAsync(MasteringCharacter character, int target, double eqAmount,
		IProgress<double>? progress = null, CancellationToken cancel = default,
		LoudnessMeterLayout.Target? custom = null)
	{
		if (IsMasteringRunning) throw new InvalidOperationException("The Mastering Assistant is already working.");
		if (custom is null && !MasteringPlan.TargetChoices.Contains(target)) throw new ArgumentException("Choose Streaming, Apple Music, Loud Master or Club.");
		if (MasteringEnd <= 0) throw new InvalidOperationException("The arrangement is empty: the Mastering Assistant listens to the arrangement.");
		IsMasteringRunning = true;
		MasteringProgress = 0;
		var inner = progress;
		// The wrapper records MasteringProgress as well as forwarding to the caller's progress.
		progress = new Progress<double>(v => { MasteringProgress = v; inner?.Report(v); });
		try
		{
			var started = Project;
			var generation = ProjectGeneration;
			// The first listen always leaves out any earlier chain, so re-running plans from the
			// dry mix.
			var unmastered = WithoutMasteringRack(started);
			var before = await RenderAndAnalyzeAsync(unmastered, progress, 0.0, 0.4, cancel);
			var plan = MasteringPlan.From(before, character, target, eqAmount, custom);
			var maximizerIndex = plan.Devices.ToList().FindIndex(d => d.Type == "maximizer");
			var threshold0 = plan.Devices[maximizerIndex].Params["threshold"];
			var learned = await RenderAndAnalyzeAsync(WithMasteringChain(unmastered, plan, threshold0), progress, 0.4, 0.6, cancel); // listen again, learning how the chain changes this mix
			// Up to two further laps move the threshold toward the target loudness.
			for (var pass = 0; pass < 2 && Math.Abs(learned.IntegratedLufs - plan.Target.Lufs) > 0.5; pass++)
			{
				threshold0 = MaximizerLayout.MatchedThreshold(threshold0, learned.IntegratedLufs, plan.Target.Lufs);
				learned = await RenderAndAnalyzeAsync(WithMasteringChain(unmastered, plan, threshold0), progress, 0.6 + pass * 0.2, LearnShare + pass * 0.2, cancel);
			}
			// A render takes time, so the project is checked again before any edit is made.
			if (IsDisposed || generation != ProjectGeneration) throw new InvalidOperationException(
				"Another project was opened while the Mastering Assistant listened; nothing was changed.");
			// Different tracks, master or tempo mean the listened arrangement is gone.
			if (!ReferenceEquals(Project.Tracks, started.Tracks) || !ReferenceEquals(Project.Master, started.Master)
				|| Project.Tempo != started.Tempo || !ReferenceEquals(Project.TempoMap, started.TempoMap))
				throw new InvalidOperationException(
					"The mix changed while the Mastering Assistant listened; nothing was changed. Run it again.");
			ulong rackId;
			using (BeginUndoGroup(MasteringRackName)) // re-running replaces the chain
			{
				if (MasteringRack is { } rack) DeleteRack(0, rack.Id);
				var ids = new List<ulong>();
				for (var i = 0; i < plan.Devices.Count; i++)
				{
					var device = plan.Devices[i];
					var id = AddDevice(0, device.Type, null, device.Name, false);
					foreach (var (param, value) in device.Params)
						SetDeviceParam(0, id, param, i == maximizerIndex && param == "threshold" ? threshold0 : value);
					ids.Add(id);
				}
				rackId = CreateRack(0, ids, MasteringRackName);
			}
			progress.Report(1.0);
			return new MasteringResult(before, plan, learned, rackId);
		}
		finally { IsMasteringRunning = false; MasteringProgress = null; }
	}

	/// <summary>Toggles the chain's bypass.</summary>
	public void SetMasteringBypass(bool bypass)
	{
		var rack = MasteringRack ?? throw new InvalidOperationException("The Mastering Assistant has not mastered this project yet.");
		SetRackBypass(0, rack.Id, bypass);
	}

	/// <summary>Deletes the chain as one undoable edit.</summary>
	public void RemoveMastering()
	{
		var rack = MasteringRack ?? throw new InvalidOperationException("The Mastering Assistant has not mastered this project yet.");
		DeleteRack(0, rack.Id);
	}

	/// <summary>The project with the chain added as the last master devices, ids from the master's
	/// counter.</summary>
	internal static Project WithMasteringChain(Project project, MasteringPlan plan, double threshold)
	{
		var next = project.Master.NextDeviceId;
		// Ids continue from the master's NextDeviceId, so they cannot clash with existing devices.
		var added = plan.Devices.Select(d => new DeviceModel(next++, d.Type,
			string.IsNullOrWhiteSpace(d.Name) ? DeviceTypes.DefaultName(d.Type) : d.Name)
		{
			Params = d.Params.Index().ToImmutableDictionary(p => p.Item.Key,
				p => p.Index == d.Params.Count - 1 && p.Item.Key == "threshold" ? threshold : p.Item.Value),
		}).ToList();
		return project with
		{
			Master = project.Master with { Devices = project.Master.Devices.AddRange(added), NextDeviceId = next },
		};
	}
	/// <summary>Removes every device of the mastering chain from the master and every rack belonging only
	/// to it.</summary>
	internal static Project WithoutMasteringRack(Project project)
	{
		var rack = project.Master.Racks.Find(r => r.Name == MasteringRackName && r.ParentRackId is null);
		if (rack is null) return project;
		var devices = rack.Devices.ToHashSet();
		return project with
		{
			Master = project.Master with
			{
				Devices = project.Master.Devices.RemoveAll(d => devices.Contains(d.Id)),
				Racks = project.Master.Racks.RemoveAll(r => r.Id == rack.Id || r.Devices.All(devices.Contains)),
			},
		};
	}

	private async Task<MixAnalysis> RenderAndAnalyzeAsync(Project project, IProgress<double>? progress, double from, double to,
		CancellationToken cancel)
	{
		// Plugin states are captured first so the offline render hears the current settings.
		CapturePluginStates(null, true, false);
		var path = Path.Combine(Path.GetTempPath(), $"gas-mastering-{Guid.NewGuid():N}.wav");
		try
		{
			var options = new AudioExportOptions(0, EndOf(project),
				Engine.SampleRate is > 0 and var rate ? rate : 48000u, AudioExportFormat.Wav, AudioExportEncoding.Float32,
				false, 1d, false, AudioNormalization.None, -14d, -1d, false);
			var step = progress is null ? null
				: new Progress<double>(v => progress.Report(from + (to - from) * 0.9 * Math.Clamp(v, 0.0, 1.0)));
			await AudioExport.RenderAsync(project, path, options, step, cancel, AudioExportIsolation, null);
			var measured = await Task.Run(() => MixAnalysis.FromWav(path, cancel, null), cancel);
			progress?.Report(to);
			return measured;
		}
		finally { try { File.Delete(path); } catch (IOException) { } }
	}
}
