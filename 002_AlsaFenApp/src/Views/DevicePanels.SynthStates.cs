/*
 * Builds the control panels for several instruments in a device view: the Volume Shaper, an FM
 * synth, a wavetable synth and Strata. Each panel class keeps a selected index, such as a lane,
 * operator, oscillator, envelope, scene or page. Its Select method stores that index and then
 * calls the matching Show method, which rebuilds the hosted content through a shared PanelBuilder
 * keyed by parameter id strings; some Select methods also highlight a tab or redraw a drawing
 * control. Shape menus send commands through box.Owner.Execute, while Strata copies scene
 * parameters inside one gesture and loads samples from a file picker or a drop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>The device-specific panels: each instrument's own layout of the shared vocabulary and custom drawings.</summary>
public static partial class DevicePanels
{
    /// <summary>Volume Shaper: the selected lane's controls and its shape menu.</summary>
    private sealed partial class VolumeModulationPanel
    {
        internal void ShowLane()
        {
            // Lanes 1 to 4 map to filter, pan, width and time. Every other value, including 0,
            // falls to the volume layout. That layout takes its step form only when
            // VolumeModulationSpecMode() returns true.
            Border section = lane switch
            {
                1 => b.Section(null, PanelBuilder.V(3,
                    PanelBuilder.H(3, b.Toggle("filt_on", "Filter", 52), b.Segments("filt_slope", 2, 30, ["12", "24"], null, 16)),
                    b.Segments("filt_type", 3, 38, ["LP", "HP", "BP"], null, 16),
                    PanelBuilder.H(1, b.Small("filt_low", "Low", 38), b.Small("filt_high", "High", 38), b.Small("filt_res", "Res", 38)),
                    b.Small("filt_mix", "Mix", 38)), false),
                2 => b.Section(null, PanelBuilder.V(3, b.Toggle("pan_on", "Pan", 116), b.Spacer(4), b.Large("pan_depth", "Depth", 60)), false),
                3 => b.Section(null, PanelBuilder.V(3, b.Toggle("width_on", "Width", 116), b.Spacer(4), b.Large("width_depth", "Depth", 60)), false),
                4 => b.Section(null, PanelBuilder.V(3, b.Toggle("time_on", "Time", 116), b.Spacer(4), b.Large("time_depth", "Depth", 60)), false),
                _ => VolumeModulationSpecMode()
                    ? b.Section(null, PanelBuilder.V(3,
                        PanelBuilder.H(3, b.Toggle("vol_on", "Volume", 56), b.Box("steps", "Steps", 58)),
                        b.Choose("step_rate", "Step", 117),
                        PanelBuilder.H(1, b.Small("vol_depth", "Depth", 38), b.Small("step_attack", "Attack", 38), b.Small("step_release", "Release", 38))), false)
                    : b.Section(null, PanelBuilder.V(3, b.Toggle("vol_on", "Volume", 116), b.Spacer(4), b.Large("vol_depth", "Depth", 60)), false)
            };
            // Assigning Content replaces the previous lane's controls entirely, so they are
            // rebuilt on every switch.
            laneControls.Content = section;
            // The editor may be null. When present, it is redrawn so its drawing follows the newly
            // shown lane.
            editor?.InvalidateVisual();
        }

        internal void SelectLane(int index)
        {
            // The index is not range-checked. Anything outside 1 to 4 simply shows the volume
            // controls.
            lane = index;
            ShowLane();
            // Tabs are matched to lanes by child position, so the tab order must follow the lane
            // numbering.
            if (laneTabs != null)
            {
                for (int i = 0; i < laneTabs.Children.Count; i++)
                {
                    // For example, lane 2 sets the "on" class on the third child only and clears
                    // it on all the others.
                    laneTabs.Children[i].Classes.Set("on", i == lane);
                }
            }
        }

        /// <summary>
        /// This and ShownLane return the same field, because the shown lane is always the selected
        /// lane.
        /// </summary>
        internal int SelectedLane() => lane;

        internal int ShownLane() => lane;

        /// <summary>
        /// A new menu is built on every click, so it reflects the current lane and mode.
        /// </summary>
        internal void OnShapesClick(object? sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            // In this mode, the step patterns are listed, and loadSteps receives only the pattern
            // name plus the target ids. It receives no lane.
            if (VolumeModulationSpecMode())
            {
                foreach (ShaperStepPattern pattern in VolumeShaperLayout.StepPatterns)
                {
                    var item = new MenuItem { Header = pattern.Name };
                    item.Click += (_, _) => box.Owner.Execute("volumeshaper.loadSteps",
                        WithTarget(new JsonObject { ["pattern"] = pattern.Name }));
                    menu.Items.Add(item);
                }
            }
            else
            {
                // The time lane, number 4, gets its own shape list. Every other lane uses the
                // common Shapes list.
                foreach (ShaperShape shape in lane == 4 ? VolumeShaperLayout.TimeShapes : VolumeShaperLayout.Shapes)
                {
                    // When a shape carries a rate, its label is taken from RateLabels by that
                    // index. For example, a shape with Rate 2 shows its name, a dot separator and
                    // RateLabels[2].
                    var item = new MenuItem
                    {
                        Header = shape.Rate is int rate
                            ? shape.Name + "  ·  " + VolumeShaperLayout.RateLabels[rate]
                            : shape.Name
                    };
                    // The lane id is looked up when the item is clicked, not when the menu is
                    // built, because the lambda reads the lane field.
                    item.Click += (_, _) => box.Owner.Execute("volumeshaper.loadShape",
                        WithTarget(new JsonObject { ["lane"] = VolumeShaperLayout.LaneIds[lane], ["shape"] = shape.Name }));
                    menu.Items.Add(item);
                }
            }
            // The menu is attached to the shapes button and opened on it.
            shapes.ContextMenu = menu;
            menu.Open(shapes);
        }

        /// <summary>
        /// Mutates and returns the same object. Any trackId or deviceId already present is
        /// overwritten, so every command reaches this box's track and device.
        /// </summary>
        internal JsonObject WithTarget(JsonObject extra)
        {
            extra["trackId"] = box.TrackId;
            extra["deviceId"] = box.DeviceId;
            return extra;
        }

        /// <summary>
        /// The parameter is read as a boolean by thresholding at 0.5.
        /// </summary>
        internal bool IsSynced() => b.Value("sync", 0) >= 0.5;

        internal bool IsVolumeLane() => lane == 0;

        internal bool IsFree() => !IsSynced();

        internal bool IsTriggerOn() => b.Value("trigger", 0) >= 0.5;

        /// <summary>
        /// The trigger value has graded thresholds. A value of 2 makes both IsTriggerOn and this
        /// method true, while a value of 1 makes only IsTriggerOn true.
        /// </summary>
        internal bool IsTriggerSecondMode() => b.Value("trigger", 0) >= 1.5;
    }

    /// <summary>
    /// Predicates over a PanelBuilder's values, for use as visibility conditions.
    /// </summary>
    private sealed class TypeConditions
    {
        public PanelBuilder b;

        /// <summary>
        /// The value is rounded before comparing, so 2.6 counts as type 3 while 2.4 does not.
        /// </summary>
        internal bool IsThirdType() => (int)Math.Round(b.Value("type", 1)) == 3;

        internal bool IsLfoSynced() => b.Value("lfo_sync", 0) >= 0.5;

        internal bool IsNotThirdType() => !IsThirdType();

        internal bool IsLfoFree() => !IsLfoSynced();
    }

    /// <summary>FM synth: the selected operator's controls and the selected settings page.</summary>
    private sealed class FmOperatorPanel
    {
        public int op;
        public ContentControl operatorHost;
        public PanelBuilder b;
        public Func<double, double>[] waves;
        public DeviceBoxViewModel box;
        public FmAlgorithmDisplay diagram;
        public Control tabs;
        public ContentControl pageHost;
        public int page;

        internal void ShowOperator()
        {
            // Operators are indexed into "abcd", so only 0 to 3 are valid, and 4 would throw.
            // Operator 1 gives ids such as "b_level" and the label "Op B".
            char letter = "abcd"[op];
            operatorHost.Content = PanelBuilder.V(3,
                PanelBuilder.H(3,
                    PanelBuilder.V(2,
                        b.Toggle($"{letter}_on", $"Op {(char)('A' + op)}", 106),
                        PanelBuilder.H(2, b.Box($"{letter}_coarse", "Coarse", 52), b.Box($"{letter}_fine", "Fine", 52))),
                    b.Large($"{letter}_level", "Level", 56),
                    PanelBuilder.V(2, b.Caption("Wave", double.NaN), b.Segments($"{letter}_wave", 2, 26, null, waves, 16))),
                PanelBuilder.H(3,
                    b.Display(new EnvelopeDisplay(box, [$"{letter}_attack", $"{letter}_decay", $"{letter}_sustain", $"{letter}_release"], null, 20), 92, 44),
                    b.Small($"{letter}_attack", "A", 40), b.Small($"{letter}_decay", "D", 40), b.Small($"{letter}_sustain", "S", 40), b.Small($"{letter}_release", "R", 40), b.Small($"{letter}_vel", "Vel", 40)));
            // The algorithm diagram, when present, is redrawn after the operator changes.
            diagram?.InvalidateVisual();
        }

        internal void SelectOperator(int index)
        {
            op = index;
            ShowOperator();
            // Tabs are highlighted only when the tab control is a StackPanel. Its children are
            // matched to operators by position.
            if (tabs is StackPanel strip)
            {
                for (int i = 0; i < strip.Children.Count; i++)
                {
                    strip.Children[i].Classes.Set("on", i == op);
                }
            }
        }

        internal void ShowPage()
        {
            // Page 0 holds the filter, page 1 the LFO, and any other page the pitch and bend
            // settings.
            pageHost.Content = page switch
            {
                0 => PanelBuilder.V(3,
                    PanelBuilder.H(2, b.Toggle("filter_on", "Filter", 52), b.Choose("filter_type", "", 64)),
                    PanelBuilder.H(1, b.Small("cutoff", "Freq", 40), b.Small("resonance", "Res", 40), b.Small("filter_env", "Env", 40)),
                    PanelBuilder.H(1, b.Small("f_attack", "A", 40), b.Small("f_decay", "D", 40), b.Small("f_sustain", "S", 40), b.Small("f_release", "R", 40))),
                1 => PanelBuilder.V(3,
                    PanelBuilder.H(2, b.Choose("lfo_shape", "Shape", 64), b.Small("lfo_rate", "Rate", 44)),
                    PanelBuilder.H(1, b.Small("lfo_pitch", "Pitch", 40), b.Small("lfo_filter", "Filter", 40), b.Small("lfo_amp", "Volume", 40))),
                _ => PanelBuilder.V(3,
                    PanelBuilder.H(1, b.Small("pitch_env", "P Env", 40), b.Small("pitch_decay", "P Decay", 40), b.Small("glide", "Glide", 40)),
                    PanelBuilder.H(2, b.Box("transpose", "Transpose", 60), b.Box("bend_range", "PB Range", 60)))
            };
        }

        /// <summary>
        /// This and ShownOperator both return op, because the shown and selected operator are the
        /// same.
        /// </summary>
        internal int SelectedOperator() => op;

        internal int ShownOperator() => op;

        internal int SelectedPage() => page;

        internal void SelectPage(int index)
        {
            page = index;
            ShowPage();
        }
    }

    /// <summary>Wavetable synth: the selected oscillator and the selected envelope.</summary>
    private sealed class WavetablePanel
    {
        public int osc;
        public ContentControl oscHost;
        public PanelBuilder b;
        public DeviceBoxViewModel box;
        public int env;
        public ContentControl envHost;

        internal void ShowOscillator()
        {
            // Only 0 selects the first oscillator. Any other index shows the "osc2" parameters.
            string prefix = osc == 0 ? "osc1" : "osc2";
            oscHost.Content = PanelBuilder.V(3,
                PanelBuilder.H(2, b.Choose(prefix + "_table", "Table", 86), b.Box(prefix + "_oct", "Oct", 44), b.Box(prefix + "_semi", "Semi", 44)),
                b.Display(new WavetableDisplay(box, prefix), 178, 46),
                PanelBuilder.H(2, b.Small(prefix + "_pos", "Position", 56), b.Small(prefix + "_level", "Level", 56), b.Small(prefix + "_detune", "Detune", 56)));
        }

        internal void ShowEnvelope()
        {
            // Envelope 0 uses the amp ids, and any other index uses env2. The fifth knob is
            // "env2_pos" only when env is exactly 1; otherwise it is "vel_sens".
            string[] ids = env == 0
                ? ["amp_attack", "amp_decay", "amp_sustain", "amp_release"]
                : ["env2_attack", "env2_decay", "env2_sustain", "env2_release"];
            envHost.Content = PanelBuilder.V(3,
                b.Display(new EnvelopeDisplay(box, ids, null, 10), 150, 52),
                PanelBuilder.H(1, b.Small(ids[0], "A", 40), b.Small(ids[1], "D", 40), b.Small(ids[2], "S", 40), b.Small(ids[3], "R", 40),
                    env == 1 ? b.Small("env2_pos", "> Pos", 40) : b.Small("vel_sens", "Vel", 40)));
        }

        internal int SelectedOscillator() => osc;

        /// <summary>
        /// Unlike the other panels, this only rebuilds the content and updates no tab highlight.
        /// </summary>
        internal void SelectOscillator(int index)
        {
            osc = index;
            ShowOscillator();
        }

        internal int SelectedEnvelope() => env;

        /// <summary>
        /// Rebuilds only the envelope host. The oscillator host is left as it is.
        /// </summary>
        internal void SelectEnvelope(int index)
        {
            env = index;
            ShowEnvelope();
        }
    }

    /// <summary>Strata: the selected scene's controls, scene copying, sample loading and the settings pages.</summary>
    private sealed class StrataPanel
    {
        public PanelBuilder b;
        public int scene;
        public ContentControl sceneHost;
        public Control sceneTabs;
        public StrataPadDisplay pad;
        public DeviceBoxViewModel box;
        public Button copy;
        public Button load;
        public TextBlock sampleName;
        public ContentControl pageHost;
        public int page;
        public Control pageTabs;

        /// <summary>
        /// Treats a parameter as switched on at 0.5 or above.
        /// </summary>
        internal bool IsOn(string id) => b.Value(id, 0) >= 0.5;

        /// <summary>
        /// Scene-specific parameter ids come from StrataLayout.SceneId, so every scene control
        /// follows the current scene.
        /// </summary>
        internal string SceneParam(string param) => StrataLayout.SceneId(scene, param);

        /// <summary>
        /// Two rows of eight knobs, all bound to the current scene's ids.
        /// </summary>
        internal void ShowScene()
        {
            sceneHost.Content = PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small(SceneParam("partials"), "Partials", 38), b.Small(SceneParam("cloud"), "Cloud", 38), b.Small(SceneParam("res"), "Reson", 38),
                    b.Small(SceneParam("unison"), "Unison", 38), b.Small(SceneParam("shape"), "Spectrum", 38), b.Small(SceneParam("bright"), "Bright", 38),
                    b.Small(SceneParam("stretch"), "Stretch", 38), b.Small(SceneParam("inharm"), "Inharm", 38)),
                PanelBuilder.H(1, b.Small(SceneParam("motion"), "Motion", 38), b.Small(SceneParam("density"), "Density", 38), b.Small(SceneParam("size"), "Grain", 38),
                    b.Small(SceneParam("scatter"), "Scatter", 38), b.Small(SceneParam("ring"), "Ring", 38), b.Small(SceneParam("detune"), "Detune", 38),
                    b.Small(SceneParam("cutoff"), "Cutoff", 38), b.Small(SceneParam("space"), "Space", 38)));
        }

        internal void SelectScene(int index)
        {
            scene = index;
            ShowScene();
            HighlightTab(sceneTabs, scene);
            // The pad drawing, when present, is redrawn so it reflects the newly selected scene.
            pad?.InvalidateVisual();
        }

        internal void OnCopyClick(object? sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            // Entries 0 to 3 name single scenes, and -1 stands for all scenes.
            int[] targets = [0, 1, 2, 3, -1];
            for (int i = 0; i < targets.Length; i++)
            {
                int target = targets[i];
                // The current scene is left out, since copying a scene onto itself has no effect.
                if (target == scene)
                {
                    continue;
                }
                var item = new MenuItem
                {
                    Header = target < 0 ? "To All Scenes" : "To Scene " + StrataLayout.Scenes[target].ToUpperInvariant()
                };
                item.Click += (_, _) =>
                {
                    // All value changes are grouped into one "Copy Scene" gesture, which ends when
                    // the using block disposes it.
                    using (box.BeginGesture("Copy Scene"))
                    {
                        // Picks the destinations. For example, with scene 1 and target -1 the copy
                        // goes to scenes 0, 2 and 3, while with target 3 it goes to scene 3 only.
                        for (int other = 0; other < 4; other++)
                        {
                            if (other == scene || (target >= 0 && other != target))
                            {
                                continue;
                            }
                            foreach (string param in StrataLayout.SceneParams)
                            {
                                // Parameters the box does not have are skipped on the source side.
                                // A missing destination is skipped by the null-conditional call.
                                ParamViewModel? source = box.Param(SceneParam(param));
                                if (source == null)
                                {
                                    continue;
                                }
                                box.Param(StrataLayout.SceneId(other, param))?.SetValue(source.Value);
                            }
                        }
                    }
                };
                menu.Items.Add(item);
            }
            copy.ContextMenu = menu;
            menu.Open(copy);
        }

        /// <summary>
        /// An async void event handler, so awaiting the picker does not block the UI thread.
        /// </summary>
        internal async void OnLoadClick(object? sender, RoutedEventArgs e)
        {
            // Without a top-level window there is no storage provider, so nothing happens.
            TopLevel? top = TopLevel.GetTopLevel(load);
            if (top == null)
            {
                return;
            }
            IStorageProvider storage = top.StorageProvider;
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load Sample",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Audio") { Patterns = ["*.wav", "*.wave", "*.aif", "*.aiff", "*.flac", "*.mp3"] }]
            });
            // Cancelling the picker yields an empty list, which leaves the current sample
            // unchanged.
            if (files.Count > 0)
            {
                // Files without a local path give null and are ignored.
                string? path = files[0].TryGetLocalPath();
                if (path != null)
                {
                    box.LoadSample(path);
                }
            }
        }

        internal void UpdateSampleName()
        {
            string? path = box.SamplePath;
            // Shows only the file name, or "No sample" when no path is set.
            sampleName.Text = path != null ? Path.GetFileName(path) : "No sample";
        }

        /// <summary>
        /// Rate and Division share a slot. Each is shown only while the sync toggle is off or on
        /// respectively, and its When call is passed the sync parameter's id.
        /// </summary>
        internal Control LfoRow(int n)
        {
            return PanelBuilder.H(1,
                b.Choose($"lfo{n}_shape", $"LFO {n}", 56),
                b.When(b.Small($"lfo{n}_rate", "Rate", 38), () => !IsOn($"lfo{n}_sync"), $"lfo{n}_sync"),
                b.When(b.Choose($"lfo{n}_division", "Rate", 46), () => IsOn($"lfo{n}_sync"), $"lfo{n}_sync"),
                PanelBuilder.V(1, b.Spacer(12), b.Toggle($"lfo{n}_sync", "Sync", 34)),
                b.Choose($"lfo{n}_target", "Target", 62),
                b.Small($"lfo{n}_amount", "Amount", 40));
        }

        internal void ShowPage()
        {
            // Page 0 covers partials, 1 the cloud and sample, 2 resonator tuning and key, 3
            // unison, 4 the filter and amp envelope, 5 both LFOs, and any other page the effects.
            pageHost.Content = page switch
            {
                0 => PanelBuilder.V(3,
                    b.Display(new StrataPartialsDisplay(box), 214, 40),
                    PanelBuilder.H(1, b.Box("partial_count", "Partials", 50), b.Small("partial_width", "Width", 40), b.Box("transpose", "Transp", 44), b.Small("fine", "Fine", 38))),
                1 => PanelBuilder.V(3,
                    PanelBuilder.H(2, b.Choose("cloud_source", "Source", 70), b.Choose("cloud_quantize", "Quantize", 70), PanelBuilder.V(2, b.Spacer(10), load)),
                    PanelBuilder.H(1, b.Small("cloud_position", "Position", 42), b.Small("cloud_spray", "Spray", 40), b.Small("cloud_reverse", "Reverse", 42),
                        b.Small("cloud_width", "Width", 40), PanelBuilder.V(1, b.Spacer(14), sampleName))),
                2 => PanelBuilder.V(3,
                    PanelBuilder.H(2, b.Choose("res_tuning", "Tuning", 74), b.Small("res_color", "Color", 40)),
                    PanelBuilder.H(2, b.Choose("key", "Key", 40), b.Choose("scale", "Scale", 92), PanelBuilder.V(1, b.Spacer(12), b.Toggle("key_follow", "Follow", 48)))),
                3 => PanelBuilder.V(3,
                    PanelBuilder.H(2, b.Choose("unison_wave", "Wave", 74), b.Box("unison_voices", "Voices", 44), b.Small("unison_pos", "Position", 42)),
                    PanelBuilder.H(1, b.Small("drift", "Drift", 40), b.Small("sub_level", "Sub", 40), b.Choose("sub_octave", "Sub Oct", 54))),
                4 => PanelBuilder.V(3,
                    PanelBuilder.H(1, b.Choose("filter_type", "Filter", 54), b.Small("resonance", "Res", 38), b.Small("key_track", "Key", 38), b.Small("vel_sens", "Vel", 38)),
                    PanelBuilder.H(1, b.Small("attack", "A", 38), b.Small("decay", "D", 38), b.Small("sustain", "S", 38), b.Small("release", "R", 38), b.Small("glide", "Glide", 38))),
                5 => PanelBuilder.V(3, LfoRow(1), LfoRow(2)),
                _ => PanelBuilder.V(3,
                    PanelBuilder.H(1, b.Small("drive", "Tape", 38), b.Small("chorus", "Ensemble", 44), b.Small("chorus_rate", "Rate", 38), b.Small("width", "Width", 38)),
                    PanelBuilder.H(1, b.Small("reverb_size", "Size", 38), b.Small("reverb_decay", "Decay", 38), b.Small("reverb_damp", "Damp", 38), b.Small("shimmer", "Shimmer", 44)))
            };
        }

        /// <summary>
        /// Stores the page, rebuilds it, then highlights the matching page tab.
        /// </summary>
        internal void SelectPage(int index)
        {
            page = index;
            ShowPage();
            HighlightTab(pageTabs, page);
        }

        /// <summary>
        /// This and ShownScene both return scene, because the shown scene is always the selected
        /// one.
        /// </summary>
        internal int SelectedScene() => scene;

        internal int ShownScene() => scene;

        internal int SelectedPage() => page;

        /// <summary>
        /// Orbit free and synced are exact opposites, both read from the "orbit_sync" parameter.
        /// </summary>
        internal bool IsOrbitFree() => !IsOn("orbit_sync");

        internal bool IsOrbitSynced() => IsOn("orbit_sync");

        internal void OnDrop(object? sender, DragEventArgs e)
        {
            // Reads audio file paths from the drag data. A drop with no audio paths is left
            // unhandled for other targets.
            IReadOnlyList<string>? paths = DragFormats.AudioPaths(e.DataTransfer);
            if (paths == null || paths.Count <= 0)
            {
                return;
            }
            // Only the first dropped file is loaded, and the event is marked handled only after a
            // load.
            box.LoadSample(paths[0]);
            e.Handled = true;
        }
    }

    private sealed partial class FieldRow
    {
        public string[] ids;
        public int @field;
        public PanelBuilder b;
        public ContentControl row;
    }
}
