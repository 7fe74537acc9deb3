/*
 * Drives the Preferences window's named controls directly on the headless platform. It checks that
 * each change reaches the view model's settings after the window closes. For the undo steps,
 * exclusive solo and stacked waves, it also checks the values were written to a settings file in a
 * temporary directory.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class PreferencesWindowTests
{
    /// <summary>The check boxes, lists and number boxes of the Preferences window change their settings, which are saved.</summary>
    [AvaloniaFact]
    public void PreferencesControlsReachTheirSettings()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-prefs-").FullName;
        var store = new SettingsStore(Path.Combine(dir, "settings.json"));
        using var session = new DawSession(new AudioEngine(), ownsEngine: true);
        using var vm = new MainViewModel(session, new AppSettings(), store);
        var window = new PreferencesWindow(vm, []);
        window.Show();
        // Looks up a control by its name in the window; the null-forgiving operator means a
        // renamed control fails later, at its first use.
        T Find<T>(string name) where T : Control => window.FindControl<T>(name)!;

        Find<CheckBox>("TrackCpuBox").IsChecked = true;
        Find<CheckBox>("ExclusiveSoloBox").IsChecked = true;
        Find<CheckBox>("OpenLastProjectBox").IsChecked = true;
        Find<CheckBox>("DjStackedWavesBox").IsChecked = false;
        Find<CheckBox>("AutoUpdateBox").IsChecked = false;
        // Index 1 of the playhead follow list corresponds to the "scroll" setting that the
        // assertion below expects.
        Find<ComboBox>("PlayheadFollowBox").SelectedIndex = 1;
        Find<DragNumberBox>("UndoStepsBox").Value = 300;
        Find<DragNumberBox>("BackupsBox").Value = 7;
        Find<DragNumberBox>("NewTrackVolumeBox").Value = -6;
        window.Close();

        var s = vm.Settings;
        Assert.Equal((true, true, true, false, false, "scroll"),
            (s.ShowTrackCpu, s.ExclusiveSolo, s.OpenLastProjectAtStart, s.DjStackedWaves, s.Updates.AutoCheck, s.PlayheadFollow));
        Assert.Equal((300, 7, -6.0), (s.UndoSteps, s.Recovery.BackupsKept, s.NewTrackVolumeDb));
        // The store is loaded afresh from its file, so these values prove the settings were
        // written, not only held in memory.
        var saved = store.Load();
        Assert.Equal((300, true, false), (saved.UndoSteps, saved.ExclusiveSolo, saved.DjStackedWaves));
        Directory.Delete(dir, true);
    }
}
