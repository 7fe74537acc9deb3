using Avalonia.Controls;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Controls;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>Lights tab <paramref name="index"/> of a tab row and darkens the others.</summary>
    private static void HighlightTab(Control tabs, int index)
    {
        // The tab rows are panels of buttons (PanelBuilder.Tabs); anything else has no tabs to light.
        if (tabs is not Panel row) return;
        for (var i = 0; i < row.Children.Count; i++) row.Children[i].Classes.Set("on", i == index);
    }

    /// <summary>
    /// A looper button is lit in its state, and blinks while the looper waits to enter it (on
    /// the next boundary).
    /// </summary>
    private static bool Lit(LooperState state, LooperDisplay.Frame frame) =>
        frame.State == state || (frame.Waiting == state && frame.Blink);

    // The Looper and Loudness panels' helpers, done by their LooperPanel and LoudnessPanel parts.

    /// <summary>A looper transport button that sends its action to the looper.</summary>
    private static Button LooperButton(PanelBuilder b, DeviceBoxViewModel box, string action, object content, double width, string hint, double height = 16) =>
        new LooperPanel { b = b, box = box }.ActionButton(action, content, width, hint, height);

    /// <summary>An octave up/down button that moves the looper's speed.</summary>
    private static Button LooperOctave(PanelBuilder b, DeviceBoxViewModel box, IconKind icon, int semitones, string hint) =>
        new LooperPanel { b = b, box = box }.OctaveButton(icon, semitones, hint);

    /// <summary>Puts the loop on a new audio track as a clip.</summary>
    private static void LooperToClip(DeviceBoxViewModel box) =>
        new LooperPanel { box = box }.ToClipClicked(null, new RoutedEventArgs());

    /// <summary>Lights the looper's buttons and labels the multi-purpose button for one frame.</summary>
    private static void ShowLooperFrame(LooperDisplay.Frame frame, Button record, Button overdub, Button play, Button stop,
        Button undo, Button multi, Button twice, Button half, Button toClip) =>
        new LooperPanel
        {
            @record = record, overdub = overdub, play = play, stop = stop, undo = undo,
            multi = multi, twice = twice, half = half, toClip = toClip,
        }.Update(frame);

    /// <summary>Resets the loudness meter's measurement.</summary>
    private static void ResetLoudness(DeviceBoxViewModel box) =>
        new LoudnessPanel { box = box }.ResetClicked(null, new RoutedEventArgs());

    /// <summary>Picks a reference track for the loudness meter (the picker opens over <paramref name="load"/>'s window).</summary>
    private static void LoadLoudnessReference(DeviceBoxViewModel box, LoudnessReferenceDisplay reference, Button load) =>
        new LoudnessPanel { box = box, reference = reference, load = load }.LoadClicked(null, new RoutedEventArgs());

    /// <summary>Clears the loudness meter's reference track, if it has one.</summary>
    private static void RemoveLoudnessReference(DeviceBoxViewModel box, LoudnessReferenceDisplay reference) =>
        new LoudnessPanel { box = box, reference = reference }.ClearClicked(null, new RoutedEventArgs());

    /// <summary>
    /// The Stereo Imager's editor for one band (or the Global page), done by its
    /// StereoImagerPanel part; its own band tabs switch it in place.
    /// </summary>
    internal static Control ImagerBand(this PanelBuilder b, int band, bool global)
    {
        var panel = new StereoImagerPanel { b = b, box = b.Device, host = new ContentControl() };
        if (global) panel.ShowGlobal(); else panel.ShowBand(band);
        return panel.host;
    }

    // The four oscillator waves, as the FM operators pick theirs.
    private static readonly Func<double, double>[] Waves = { Glyph.Sine, Glyph.Triangle, Glyph.Saw, Glyph.Square };

    /// <summary>An oscillator's wave as glyph buttons, two to a row.</summary>
    private static Control WaveSelector(PanelBuilder b, string id) => b.Segments(id, 2, 26, null, Waves, 16);

    /// <summary>The sequencer's eight step cells of the chosen lane (pitch, pulses, gate, …).</summary>
    private static void ShowSequencerLane(PanelBuilder b, ContentControl row, string[] ids, int lane) =>
        new FieldRow { b = b, row = row, ids = ids, field = lane }.Rebuild();

    /// <summary>Copies one Strata scene's parameters to the target scenes, as one undo step.</summary>
    private static void CopyScene(DeviceBoxViewModel box, int scene, IReadOnlyList<int> targets)
    {
        using (box.BeginGesture("Copy Scene"))
            foreach (int other in targets)
                foreach (string param in StrataLayout.SceneParams)
                    if (box.Param(StrataLayout.SceneId(scene, param)) is { } source)
                        box.Param(StrataLayout.SceneId(other, param))?.SetValue(source.Value);
    }

    /// <summary>Picks audio files from the window holding <paramref name="anchor"/>; none when cancelled.</summary>
    private static async Task<IReadOnlyList<string>> PickAudioFilesAsync(Control anchor)
    {
        if (TopLevel.GetTopLevel(anchor)?.StorageProvider is not { } storage) return [];
        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Load Sample",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Audio") { Patterns = ["*.wav", "*.wave", "*.aif", "*.aiff", "*.flac", "*.mp3"] }],
        });
        return files.Select(f => Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(f)).OfType<string>().ToList();
    }

    /// <summary>
    /// Whether the hybrid reverb's algorithm has a feature's control: modulation on every
    /// algorithm but the first, shimmer on the second, gravity on the third.
    /// </summary>
    private static bool ReverbAlgorithmShows(PanelBuilder b, string feature)
    {
        var algorithm = new AlgorithmPanel { b = b };
        return feature switch
        {
            "modulation" => algorithm.NotFirstAlgorithm(),
            "shimmer" => algorithm.SecondAlgorithm(),
            "gravity" => algorithm.ThirdAlgorithm(),
            _ => true,
        };
    }
}
