/*
 * Tests preference commands through the app harness. Theme and language are applied and persisted,
 * and a theme name in the wrong case is refused. A profile exported by one app instance is
 * imported by another only as a pending import, which the store applies later. A file without an
 * audio section is rejected. Hiding a track control adds no undo step after earlier edits.
 */
using AlsaFen.App.Themes;
using AlsaFen.Core.Commands;
using Avalonia;
using Avalonia.Headless.XUnit;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class PreferencesTests
{
    [AvaloniaFact]
    public void ThemeAndLanguageAreSavedAndAnExportedProfileImportsAtTheNextStart()
    {
        using var app = new AppStudio();
        var theme = app.Vm.Settings.Theme;
        // The theme is applied to the process-wide Application.Current, so the finally block puts
        // back the setting read before the test changed it.
        try
        {
            app.Run("preferences.setTheme", new() { ["theme"] = "light" });
            Assert.Equal(NdThemes.FromSetting("light"), Application.Current!.RequestedThemeVariant);
            app.Run("preferences.setLanguage", new() { ["language"] = "ru" });
            Assert.Equal(("light", "ru"), (app.Store.Load().Theme, app.Store.Load().Language));
            // Theme names are matched by case: "light" is accepted above, while "Light" throws.
            Assert.Throws<CommandException>(() => app.Run("preferences.setTheme", new() { ["theme"] = "Light" }));

            var file = Path.Combine(app.Dir, "profile.json");
            app.Run("preferences.exportSettings", new() { ["path"] = file });
            using var other = new AppStudio();
            other.Run("preferences.importSettings", new() { ["path"] = file });
            // The import only marks itself pending here; the stored theme and language change once
            // ApplyPendingImport runs.
            Assert.True(other.Vm.SettingsImportPending);
            // What App.CreateMainWindow does at the next start.
            other.Store.ApplyPendingImport();
            Assert.Equal(("light", "ru"), (other.Store.Load().Theme, other.Store.Load().Language));
            // A file without an audio section is not a settings profile.
            File.WriteAllText(file, "{\"tracks\":[]}");
            Assert.Throws<CommandException>(() => other.Run("preferences.importSettings", new() { ["path"] = file }));
        }
        finally { app.Run("preferences.setTheme", new() { ["theme"] = theme }); }
    }

    [AvaloniaFact]
    public void OnAFirstStartATrackControlHidesAndEditsUndoOneByOne()
    {
        using var app = new AppStudio();
        var tracks = app.Session.Project.Tracks.Count;
        app.NewTrack(); app.NewTrack(); app.NewTrack();
        app.Run("preferences.setTrackControl", new() { ["control"] = "mute", ["visible"] = false });
        Assert.False(app.Vm.Tracks[0].ShowMuteControl);
        Assert.False(app.Store.Load().TrackControlVisible("mute"));

        // Hiding the control is not an undo step. The two undos remove the third and second new
        // tracks, leaving one of the three, so the count is tracks + 1.
        app.Run("edit.undo");
        app.Run("edit.undo");
        Assert.Equal(tracks + 1, app.Session.Project.Tracks.Count);
    }
}
