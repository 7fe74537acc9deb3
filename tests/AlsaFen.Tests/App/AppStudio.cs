using System.Text.Json.Nodes;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Tests.App;

/// <summary>The app's main view model over a session on the engine stand-in, as App.CreateMainWindow
/// joins them, with its settings file in a temp folder. Use from [AvaloniaFact] tests.</summary>
public sealed class AppStudio : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("alsafen-app-").FullName;
    public readonly SettingsStore Store;
    public readonly MainViewModel Vm;

    public AppStudio()
    {
        Store = new SettingsStore(Path.Combine(Dir, "settings.json"));
        Vm = new MainViewModel(new DawSession(new AudioEngine(), autoAssignControllers: true), Store.Load(), Store);
    }

    public DawSession Session => Vm.Session;

    /// <summary>The main window over this model, shown, as App.CreateMainWindow makes it.</summary>
    public MainWindow Window()
    {
        var window = new MainWindow { DataContext = Vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Presses and releases a key on the window and runs what it queued.</summary>
    public static void Press(Window window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPressQwerty(key, modifiers);
        window.KeyReleaseQwerty(key, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    public JsonNode? Run(string name, JsonObject? args = null) => Vm.Commands.Execute(name, args ?? []);

    public ulong NewTrack(string type = "midi") => (ulong)Run("track.create", new() { ["type"] = type })!["trackId"]!;

    public void Dispose()
    {
        Vm.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
