using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Commands;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>A command argument holding a JSON array of strings; empty when absent.</summary>
    private static IReadOnlyList<string> StringsOf(CommandArgs args, string name) =>
        args.Has(name) && args.Json(name) is JsonArray array
            ? array.Select(n => n?.GetValue<string>()).OfType<string>().ToList()
            : [];

    /// <summary>Opens the editor window of the selected device of a type (else the first such device on the track).</summary>
    private void OpenModuleEditor(string type)
    {
        var device = Device.Devices.FirstOrDefault(d => d.IsSelected && d.Type == type)
                     ?? Device.Devices.FirstOrDefault(d => d.Type == type);
        if (device is null) return;
        if (type == "roomcorrection") OpenRoomCorrectionEditor(device.TrackId, device.DeviceId);
        else OpenModularEditor(device.TrackId, device.DeviceId);
    }

    /// <summary>Applies a preference change, saves the preferences and tells the views.</summary>
    private void UpdateSettings(Action change)
    {
        change();
        SaveSettings();
        Raise(nameof(Settings));
    }

    /// <summary>Whether a clip is open in the inspector (a Session slot's or the arrangement's).</summary>
    private bool HasInspectedClip => InspectedClip is not null;

    /// <summary>Stem separation progress: the status line's running task ("…") with its percentage,
    /// set on the UI thread since the worker's reader thread reports it.</summary>
    private void OnProgress(double fraction) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (_disposed) return;
        var text = InfoText ?? "";
        int cut = text.IndexOf('…');
        InfoText = (cut >= 0 ? text[..(cut + 1)] : text) + $" {fraction:P0}";
    });

    /// <summary>A scriptable Magic Wand setting: a command of the "Magic Wand" category that returns its result.</summary>
    private void Op(string id, string title, string description, IReadOnlyList<CommandParameter> parameters, Func<CommandArgs, JsonNode?> run) =>
        Commands.Register(new CommandInfo(id, title, description, parameters, "null", false) { Category = "Magic Wand" }, run);

    bool _showMetronome;
    /// <summary>Whether the metronome rows above and below the detail panel are shown (outside the Session view).</summary>
    public bool ShowMetronome { get => _showMetronome; set => Set(ref _showMetronome, value); }

    bool _masterControlsWide;
    /// <summary>Whether the master zone shows its wide controls, which widens the floating mixer's reserve.</summary>
    public bool MasterControlsWide { get => _masterControlsWide; set => Set(ref _masterControlsWide, value); }

    bool _displayClipEditor = true;
    /// <summary>Whether the detail panel is open for the clip editor; false once the panel is dragged shut.</summary>
    public bool DisplayClipEditor { get => _displayClipEditor; set => Set(ref _displayClipEditor, value); }
}
