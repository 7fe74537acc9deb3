using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
	async Task ExportDawProjectAsync()
	{
		if (ViewModel is not { } vm) return;
		var file = await HostWindow.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = "Export DAWproject",
			SuggestedFileName = vm.Session.ProjectName + ".dawproject",
			DefaultExtension = "dawproject",
			FileTypeChoices = [new FilePickerFileType("DAWproject") { Patterns = ["*.dawproject"] }],
		});
		var path = file?.TryGetLocalPath();
		if (path is null) return;
		vm.InfoText = "Exporting " + Path.GetFileName(path) + "…";
		if (vm.Execute("project.exportDawProject",
			new JsonObject { ["path"] = path }) is not JsonObject report) return;
		vm.InfoText = "Exported " + Path.GetFileName(path);
		var message = new System.Text.StringBuilder()
			.Append(CultureInfo.InvariantCulture,
				$"{report["tracks"]} tracks, {report["clips"]} clips and {report["audioFiles"]} audio files written to {Path.GetFileName(path)}.");
		var warnings = report["warnings"]!.AsArray();
		if (warnings.Count > 0)
		{
			_ = message.Append("\n\nNotes:");
			foreach (var note in warnings.Take(12)) _ = message.Append("\n• ").Append((string)note!);
			if (warnings.Count > 12) _ = message.Append(
				CultureInfo.InvariantCulture, $"\n… and {warnings.Count - 12} more");
		}
		_ = await MessageDialog.ShowAsync(HostWindow, "Export DAWproject", message.ToString(), ["OK"]);
	}

	Task ImportAbletonAsync(string? path = null, bool confirmed = false) =>
		ImportProjectFileAsync(path, "Import Ableton Live Set", "Ableton Live Set", "*.als",
			"project.importAbleton", confirmed);

	async Task ImportProjectFileAsync(string? path, string title, string kind, string pattern,
		string operation, bool confirmed = false, JsonObject? arguments = null, string? note = null)
	{
		if (ViewModel is not { } vm) return;
		if (path is null)
		{
			var files = await HostWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = title,
				AllowMultiple = false,
				FileTypeFilter = [new FilePickerFileType(kind) { Patterns = [pattern] }],
			});
			if (files is not [var file, ..] || file.TryGetLocalPath() is not { } chosen) return;
			path = chosen;
		}
		// Each project gets its own tab, so the import lands in a fresh
		// project rather than replacing the one that is open.
		var target = vm;
		ProjectTab? created = null;
		// With a workspace the import always goes into a new tab, so no discard prompt is needed;
		// without one the single session is replaced and must be confirmed first.
		if (Workspace is { } workspace)
		{
			created = workspace.NewProject();
			target = created.ViewModel;
		}
		else
		{
			if (!confirmed && !await ConfirmDiscardAsync()) return;
			// The replaced project is discarded for good, so its autosave is cleared to keep it
			// from returning as a recovery offer.
			vm.Session.ClearAutosave();
		}
		target.InfoText = "Importing " + Path.GetFileName(path) + "…";
		arguments ??= new JsonObject();
		arguments["path"] = path;
		if (target.Execute(operation, arguments) is not JsonObject report)
		{
			// Roll the speculative tab back and keep its error on the status line.
			var error = target.InfoText;
			if (created is not null && Workspace is { } tabs)
			{
				await tabs.CloseAsync(created);
				// Closing the tab activates the first one; the tab the import started from comes back.
				if (tabs.Projects.FirstOrDefault(p => p.ViewModel == vm) is { } origin) tabs.Activate(origin);
				vm.InfoText = error;
			}
			return;
		}
		target.InfoText = "Imported " + Path.GetFileName(path);
		_ = await MessageDialog.ShowAsync(HostWindow, title,
			ImportSummary(report) + (note is null ? "" : "\n\n" + note), ["OK"]);
	}

	/// <summary>The message shown after a song is imported.</summary>
	public static string ImportSummary(JsonObject report)
	{
		var message = new System.Text.StringBuilder()
			.Append(CultureInfo.InvariantCulture,
				$"{report["tracks"]} tracks, {report["clips"]} clips, {report["notes"]} notes imported. The project is not saved yet: use Save As.");
		var missing = report["missingFiles"]!.AsArray();
		if (missing.Count > 0)
		{
			_ = message.Append(
				CultureInfo.InvariantCulture, $"\n\n{missing.Count} sample file(s) were not found:");
			foreach (var path in missing.Take(6))
				_ = message.Append("\n• ").Append(System.IO.Path.GetFileName((string)path!));
			if (missing.Count > 6) _ = message.Append(
				CultureInfo.InvariantCulture, $"\n… and {missing.Count - 6} more");
		}
		var warnings = report["warnings"]!.AsArray();
		if (warnings.Count > 0)
		{
			_ = message.Append("\n\nApproximated or not carried over:");
			foreach (var warning in warnings.Take(12))
				_ = message.Append("\n• ").Append((string)warning!);
			if (warnings.Count > 12) _ = message.Append(
				CultureInfo.InvariantCulture, $"\n… and {warnings.Count - 12} more");
		}
		return message.ToString();
	}

	async Task OpenProjectAsync(string? path = null)
	{
		if (ViewModel is not { } vm) return;
		if (path is null)
		{
			// A project is a folder (NAME.ndproj holding project.json).
			var folder = await HostWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
			{
				Title = "Open Project",
				AllowMultiple = false,
			});
			if (folder is not [{ } chosen] || chosen.TryGetLocalPath() is not { } localPath) return;
			path = localPath;
		}
		if (Workspace is null)
		{
			if (!await ConfirmDiscardAsync()) return;
			// The previous project is gone for good (Don't Save included): its
			// autosave must not come back as a bogus recovery offer.
			vm.Session.ClearAutosave();
		}
		try
		{
			// Each project opens in its own tab.
			if (Workspace is { } workspace) workspace.NewProject(path);
			else if (vm.Execute("project.open", new JsonObject { ["path"] = path }) is null) return;
			RememberRecent(vm, path);
		}
		catch (Exception ex) when (ex is IOException or ProjectFormatException or EngineException)
		{
			// The file itself is unreadable, but a recent backup may be sound.
			if (await OfferBackupAsync(vm, path, ex.Message)) return;
			vm.InfoText = "The project could not be opened: " + ex.Message;
		}
	}

	/// <summary>
	/// The damaged-project recovery path: a required file was unreadable, so
	/// offer the newest backup that still opens instead of a dead end.
	/// </summary>
	async Task<bool> OfferBackupAsync(MainViewModel vm, string bundle, string problem)
	{
		var backup = ProjectBackups.LatestValid(bundle);
		if (backup is null) return false;
		var answer = await MessageDialog.ShowAsync(HostWindow, "Open Backup",
			problem
			+ "\n\nOpen its backup from " + backup.Label
			+ "? Save then replaces the damaged project file.",
			["Open Backup", "Cancel"]);
		// Cancel still returns true: the user saw the problem in the dialog, so the caller must
		// not show its own error line on top.
		if (answer != "Open Backup") return true;
		try
		{
			if (Workspace is { } workspace)
			{
				workspace.NewProject(bundle, new RecoveryCandidate(
					backup.Path, bundle, backup.SavedAtUtc));
				// NewProject makes the new tab active, so status and recent-list updates below go
				// to the tab holding the backup.
				vm = workspace.Active!.ViewModel;
			}
			else if (vm.Execute("project.openBackup", new JsonObject
				{ ["path"] = bundle, ["backup"] = backup.Path }) is null) return true;
			ActiveView.RememberRecent(vm, bundle);
			vm.InfoText = "Opened the backup from " + backup.Label
				+ "; save to replace the damaged project";
		}
		catch (Exception ex) when (ex is IOException or ProjectFormatException or EngineException)
		{
			vm.InfoText = "The backup did not open: " + ex.Message;
		}
		return true;
	}

	/// <summary>
	/// The "Open Backup" menu: every backup of the project, so a project can
	/// always be rewound to a saved point.
	/// </summary>
	MenuNode BackupGroup(MainViewModel vm)
	{
		var backups = vm.Session.ProjectPath is { } path
			? ProjectBackups.List(path) : [];
		return Group("Open Backup",
			backups.Count > 0
				? backups.Select(backup => Item(backup.Label, async () =>
				{
					// The prompt only appears when there are unsaved changes; a clean project is
					// replaced immediately.
					if (vm.Session.IsDirty
						&& await MessageDialog.ShowAsync(HostWindow, "Open Backup",
							"Replace the open project with its backup from " + backup.Label
							+ "? Unsaved changes are lost.", ["Open Backup", "Cancel"])
							!= "Open Backup") return;
					if (vm.Execute("project.openBackup", new JsonObject { ["backup"] = backup.Path }) is not null)
						vm.InfoText = "Opened the backup from " + backup.Label + "; save to make it the project";
				})).ToArray()
				: [Item("(no backups yet)", () => { })]);
	}

	/// <summary>
	/// Save, or Save As through a native dialog (always used while the project
	/// has no path yet). Returns whether the save completed.
	/// </summary>
	async Task<bool> SaveAsync(bool saveAs)
	{
		if (ViewModel is not { } vm) return false;
		string? path = null;
		if (saveAs || vm.Session.ProjectPath is null)
		{
			var file = await HostWindow.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
			{
				Title = "Save Project",
				SuggestedFileName = vm.Session.ProjectName,
				DefaultExtension = "ndproj",
				ShowOverwritePrompt = true,
			});
			path = file?.TryGetLocalPath();
			if (path is null) return false;
			// Some native dialogs leave a zero-byte placeholder at the chosen
			// path; remove it so it is not mistaken for a project.
			if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
		}
		if (vm.Execute("project.save",
			path is null ? null : new JsonObject { ["path"] = path }) is null) return false;
		// Reads the path back from the session rather than the local variable, because a plain
		// Save passes no path and the session keeps its own.
		RememberRecent(vm, vm.Session.ProjectPath);
		vm.InfoText = "Saved " + vm.Session.ProjectPath;
		return true;
	}

	async Task CollectAndSaveAsync()
	{
		if (ViewModel is not { } vm) return;
		// A project without a path must be saved somewhere first; cancelling that dialog cancels
		// the collect as well.
		if (vm.Session.ProjectPath is null
			&& !await SaveAsync(true)) return;
		if (vm.Execute("project.collectAndSave", null) is null) return;
		vm.InfoText = "Collected audio and saved " + vm.Session.ProjectPath;
	}

	void RememberRecent(MainViewModel vm, string? path)
	{
		vm.Settings.AddRecent(path);
		vm.SaveSettings();
		BuildMenu(vm);
	}

	async void Autosave()
	{
		if (ViewModel is not { } vm) return;
		// Skips re-entry while a previous autosave is still awaiting, and never snapshots in the
		// middle of an undo group, which would save a half-applied edit.
		if (_autosaving || vm.Session.InUndoGroup) return;
		// A different session or a new project generation means a different project, so the
		// schedule restarts from scratch instead of carrying over timing from the previous one.
		if (!ReferenceEquals(_autosaveSession, vm.Session)
			|| _autosaveProjectGeneration != vm.Session.ProjectGeneration)
		{
			_autosaveSession = vm.Session;
			_autosaveProjectGeneration = vm.Session.ProjectGeneration;
			_autosaveSchedule.Reset();
		}
		if (!_autosaveSchedule.TryBegin(
			_autosaveClock.Elapsed, vm.Settings.Recovery, out var capturePlugins)) return;
		// Set before the first await; async void means overlapping timer ticks would otherwise
		// start a second write.
		_autosaving = true;
		try
		{
			var info = vm.InfoText;
			// Captured before the awaited write so the check below can tell whether another action
			// changed the status line while the autosave ran; the autosave message only replaces
			// it when it is unchanged and either empty or at least five seconds old.
			var wrote = await vm.Session.AutosaveIfDirtyAsync(capturePlugins);
			// Never overwrite a status another action set meanwhile, and keep
			// the checkpoint line itself on screen.
			if (wrote is not null && vm.InfoText == info
				&& (info.Length == 0
					|| vm.InfoTextAge >= TimeSpan.FromSeconds(5)))
				vm.InfoText = $"Autosaved at {DateTime.Now:T}";
			// Only reached on success; on a caught failure the schedule is not completed, so the
			// next tick can try again.
			_autosaveSchedule.Complete(_autosaveClock.Elapsed, capturePlugins);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EngineException)
		{
			// Keep the dirty retry scheduled so we try again in a few seconds.
			vm.InfoText = "Autosave failed: " + ex.Message;
		}
		finally
		{
			_autosaving = false;
		}
	}

	/// <summary>The unsaved-changes prompt: true when it is safe to discard the session.</summary>
	async Task<bool> ConfirmDiscardAsync()
	{
		// A clean session or no view model needs no prompt; Save only counts as confirmed when the
		// save really completed, so a cancelled Save As keeps the work.
		if (ViewModel is not { } vm || !vm.Session.IsDirty) return true;
		var answer = await MessageDialog.ShowAsync(HostWindow, "Unsaved Changes",
			$"Save changes to “{vm.Session.ProjectName}” before closing?",
			["Save", "Don't Save", "Cancel"]);
		return answer switch
		{
			"Save" => await SaveAsync(false),
			"Don't Save" => true,
			_ => false,
		};
	}

	async Task ConfirmCloseAsync()
	{
		if (!await ConfirmDiscardAsync()) return;
		// Set before Close so the closing handler can tell that the prompt has already been
		// answered.
		_closeConfirmed = true;
		Close();
	}

	async Task OfferRecoveryAsync()
	{
		if (ViewModel is not { } vm) return;
		// Candidates from the session and from every recent project's autosave are merged and
		// sorted newest first; only the newest one is offered, and a project with no autosave
		// contributes nothing.
		var candidates = vm.Session.RecoveryCandidates()
			.Concat(vm.Settings.RecentProjects
				.Select(AutosaveStore.FindForProject).OfType<RecoveryCandidate>())
			.OrderByDescending(candidate => candidate.SavedAtUtc)
			.ToList();
		if (candidates.Count == 0) return;
		var latest = candidates[0];
		var answer = await MessageDialog.ShowAsync(HostWindow, "Recover Unsaved Project",
			$"GAS Music Studio was not closed properly. Recover the unsaved project autosaved at {latest.SavedAtUtc.ToLocalTime():g}?",
			["Recover", "Discard"]);
		// Chosen after the prompt, since the active tab may have changed while the dialog was
		// open.
		var target = Workspace?.Active?.ViewModel ?? vm;
		if (answer == "Recover")
		{
			try
			{
				if (Workspace is { } workspace && RecoverInNewTab(target.Session))
					target = workspace.NewProject(recovery: latest).ViewModel;
				else target.Session.Recover(latest.AutosavePath, latest.OriginalPath);
				// Writes a fresh autosave for the recovered state right away, so another crash
				// before the first timed autosave still leaves it recoverable.
				target.Session.AutosaveIfDirty();
			}
			catch (ProjectFormatException ex)
			{
				// A format error leaves the method running so the candidate is still discarded
				// when the answer was Recover; the other failures return early and keep the offer
				// for the next launch.
				target.InfoText = "Recovery failed: " + ex.Message;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
				or ArgumentException or ObjectDisposedException or InvalidOperationException)
			{
				target.InfoText = "Recovery failed: " + ex.Message;
				return;
			}
		}
		// Only an actual answer retires the recovery offer. Closing the prompt
		// (X, Escape, or destroying the window) must survive another launch.
		if (ShouldDiscardRecovery(answer)) AutosaveStore.Discard(latest);
	}

	internal static bool ShouldDiscardRecovery(string? answer) =>
		answer == "Recover" || answer == "Discard";

	/// <summary>A recovered project gets a new tab when the current one already holds work.</summary>
	internal static bool RecoverInNewTab(DawSession session) =>
		session.ProjectPath is not null || session.IsDirty;

	/// <summary>Preferences: an application-wide dialog, not a project pane.</summary>
	async Task ShowPreferencesAsync()
	{
		if (ViewModel is not { } vm) return;
		await new PreferencesWindow(vm).ShowDialog(HostWindow);
	}

	/// <summary>
	/// The crossfade menu of an audio clip: the crossfades that touch this clip,
	/// plus new ones with a neighbouring audio clip that borders it without a gap.
	/// </summary>
	void AddCrossfadeMenu(ContextMenu menu, MainViewModel vm,
		TrackViewModel track, AudioClipModel clip)
	{
		// Clips are sorted by start so index ± 1 are the time neighbours; FindIndex returns -1
		// when the clip is not on this track, which disables both neighbour items.
		var ordered = track.Clips.OrderBy(c => c.Start).ToArray();
		var index = Array.FindIndex(ordered, c => ReferenceEquals(c, clip));
		var fades = track.Crossfades.Where(fade => fade.LeftId == clip.Id || fade.RightId == clip.Id).ToArray();
		var fadeMenu = new MenuItem { Header = "Crossfade" };
		foreach (var fade in fades)
			AddCrossfadeMenu(fadeMenu, track, ordered, $"Edit {fade.Center:0.##}", fade.LeftId, fade.RightId, fade.Length);
		// Clips count as touching when the gap is under 1e-8, which absorbs floating-point error:
		// an end at 4.000000001 still meets a start at 4.0.
		if (index >= 0 && index + 1 < ordered.Length && ordered[index + 1] is AudioClipModel next
			&& Math.Abs(clip.End - next.Start) < 1e-8)
			AddCrossfadeMenu(fadeMenu, track, ordered, "With Next Clip", clip.Id, next.Id, FadeLength(clip.Id, next.Id));
		if (index > 0 && ordered[index - 1] is AudioClipModel previous
			&& Math.Abs(previous.End - clip.Start) < 1e-8)
			AddCrossfadeMenu(fadeMenu, track, ordered, "With Previous Clip", previous.Id, clip.Id, FadeLength(previous.Id, clip.Id));
		// A disabled hint keeps the submenu from being empty when there are no crossfades and no
		// touching neighbours.
		if (fadeMenu.Items.Count == 0)
			fadeMenu.Items.Add(new MenuItem { Header = "Choose touching audio clips", IsEnabled = false });
		menu.Items.Add(fadeMenu);

		// The stored length of a pair's crossfade, 0 when the pair has none yet.
		double FadeLength(ulong left, ulong right) =>
			track.Crossfades.FirstOrDefault(f => f.LeftId == left && f.RightId == right)?.Length ?? 0;
	}

	/// <summary>The secondary screen window, when it is open (null otherwise).</summary>
	public SecondWindow? Second => HostWindow._secondWindow;

	/// <summary>The window owning <paramref name="visual"/> (second-window safe).</summary>
	internal static MainWindow? For(Visual visual) =>
		TopLevel.GetTopLevel(visual) switch
		{
			MainWindow self => self,
			SecondWindow second => second.Host,
			_ => null,
		};

	/// <summary>The active project's view model (falls back while still shelled).</summary>
	MainViewModel? ActiveViewModel => Workspace?.Active?.ViewModel ?? ViewModel;

	/// <summary>The active project's view model, safe for pane button bindings.</summary>
	internal MainViewModel? CurrentViewModel => ActiveViewModel;

	/// <summary>The window actually showing the active project (open panes live there).</summary>
	internal MainWindow ActiveView => Workspace?.Active?.View ?? this;

	/// <summary>True while Details is detached into the second window.</summary>
	internal bool DetailDetached => _detailDetached;

	/// <summary>Opens or closes the second window directly with the requested view.</summary>
	internal void ToggleSecondWindow(string? view = null)
	{
		var host = HostWindow;
		if (host._secondWindow is { } existing)
		{
			if (view is null || existing.View == view) existing.Close();
			else host.OpenSecondWindow(view);
			return;
		}
		host.OpenSecondWindow(view);
	}

	/// <summary>Opens or focuses the second window on a fullscreen view (also restore-on-launch).</summary>
	internal void OpenSecondWindow(string? view, bool restoring = false)
	{
		// Second-window state lives only on the host window, so a call made on a tab's window is
		// forwarded there.
		if (!ReferenceEquals(HostWindow, this)) { HostWindow.OpenSecondWindow(view, restoring); return; }
		if (ActiveViewModel is not { } vm) return;
		var prefs = vm.Settings.SecondWindow;
		if (_secondWindow is { } open) { if (view is not null) open.ShowView(view); open.Activate(); return; }
		var window = new SecondWindow(this, vm, view ?? prefs.View);
		window.Place(prefs, this);
		// Placement is recorded while the window still exists, before Closed fires.
		window.Closing += (_, _) => window.Remember(prefs);
		window.Closed += (_, _) =>
		{
			_secondWindow = null;
			// When the host itself is closing, Open stays true so the second window is restored on
			// the next launch.
			if (!_hostClosing)
			{
				prefs.Open = false;
				ActiveViewModel?.SaveSettings();
			}
			ApplySecondWindowLayout();
		};
		_secondWindow = window;
		prefs.Open = true;
		prefs.View = window.View;
		vm.SaveSettings();
		window.Show();
		if (prefs.FullScreen) window.WindowState = WindowState.FullScreen;
		else if (prefs.Maximized) window.WindowState = WindowState.Maximized;
		// The session view cannot be shown in both windows, so opening it here hides it in the
		// main window, except during restore, where the saved layout wins.
		if (!restoring && window.View == "session" && vm.ShowSession) vm.ShowSession = false;
		ApplySecondWindowLayout();
	}

	/// <summary>Reconciles a fresh second window with the current detail-detached mode.</summary>
	internal void ApplySecondWindowLayout()
	{
		var host = HostWindow;
		var detailOpen = host._secondWindow is { View: "detail" };
		var active = host.ActiveView;
		// Without a workspace only the host window is updated; with one, only the active tab
		// detaches Details, and every other tab is put back.
		foreach (var tab in host.Workspace?.Projects.Select(project => project.View) ?? [host])
			tab.SetDetailDetached(detailOpen && ReferenceEquals(tab, active));
	}

	/// <summary>A project tab was switched to: (re)attach the second window to it.</summary>
	internal void OnProjectActivated(MainViewModel vm)
	{
		_secondWindow?.Attach(vm);
		ApplySecondWindowLayout();
	}

	void SetDetailDetached(bool detached)
	{
		// Returns early when nothing changes, so the layout refit only runs on a real change.
		if (_detailDetached == detached) return;
		_detailDetached = detached;
		DetailSplitter.IsVisible = !detached;
		// Row 1 holds the splitter; collapsing it to zero height removes the gap it leaves behind.
		MainArea.RowDefinitions[1].Height = new GridLength(detached ? 0 : 4);
		FitDetailToDevices();
	}

	/// <summary>Whether the track list is detached into the second window.</summary>
	internal bool ArrangementDetached => _arrangementHome is not null;

	/// <summary>
	/// Takes the Arrangement zone out of this window so another host can show
	/// it, remembering where it came from, and returns it.
	/// </summary>
	internal Control? DetachArrangement()
	{
		if (_arrangementHome is null)
		{
			var zone = ArrangementZone;
			// Home and index are stored so the zone can later go back to the same position; a
			// non-null home also marks it as detached, which makes repeated calls return the same
			// zone.
			_arrangementHome = (Panel)zone.Parent!;
			_arrangementIndex = _arrangementHome.Children.IndexOf(zone);
			_ = _arrangementHome.Children.Remove(zone);
			// Flush the detach so the track list has really left this tree.
			((Layoutable?)TopLevel.GetTopLevel(_arrangementHome) ?? _arrangementHome).UpdateLayout();
			// Detached, the zone must show in its new home.
			zone.SetValue(Visual.IsVisibleProperty, true, BindingPriority.Animation);
			if (ViewModel is { } vm) vm.ShowSession = true;
		}
		return ArrangementZone;
	}
}
