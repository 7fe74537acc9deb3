/*
 * Builds the hand-laid-out Avalonia editors for several synth and effect devices; each one
 * arranges PanelBuilder controls in rows, columns and section cards, and every control is bound by
 * a string parameter id to the same DeviceBoxViewModel. Editors with tabs keep the selected index
 * in a local variable captured by their closures. On each tab change, a local update function
 * rebuilds a ContentControl's content using the parameter-id prefix for that index. Strata and the
 * impulse-response section also wire up buttons, file pickers, drag and drop, and a session-change
 * subscription that loads audio or refreshes the displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

// Purpose-built editors for the device boxes with rich internal structure —
// the FM synth's operator matrix, Strata's morph pad, the effects' displays.
// They sit in the same section-card grid as the generic boxes and drive the same
// parameters.
public static partial class DevicePanels
{
    /// <summary>
    /// Lays out the physical resonator in four sections: a display with model, tuning mode and MIDI
    /// source; tuning; body; and a second resonator plus filter.
    /// </summary>
    private static Control PhysicalResonator(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Puts a 12-unit spacer above the toggle, the same pattern used for the lone toggles in
        // other panels here, so it sits level with the captioned controls beside it.
        Control Toggled(string id, string text) => PanelBuilder.V(1.0, b.Spacer(12), b.Toggle(id, text, 40));
        // The second resonator and filter rows each start with their enabling toggle, followed by
        // the knobs that toggle governs.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new PhysicalResonatorDisplay(box), 176, 104),
                PanelBuilder.H(3, b.Choose("model", "", 80), b.Segments("tune", 2, 32, new[] { "Fixed", "MIDI" }, null, 15)),
                MidiFrom(b, box, 176)), true),
            b.Section("Tune", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Box("freq", "Freq", 54), b.Box("transpose", "Transp", 40), b.Box("voices", "Voices", 36)),
                PanelBuilder.H(1, b.Small("fine", "Fine", 44), b.Small("release", "Release", 44), b.Small("spread", "Spread", 44)))),
            b.Section("Body", PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("material", "Material", 44), b.Small("bright", "Bright", 44), b.Small("inharm", "Inharm", 44)),
                PanelBuilder.H(1, b.Large("decay", "Decay", 60), b.Small("hit", "Hit", 44), b.Small("listen", "Listen", 44)))),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(1, Toggled("res2", "Res 2"), b.Small("ratio", "Ratio", 44), b.Small("coupling", "Couple", 44), b.Small("gain", "Gain", 44)),
                PanelBuilder.H(1, Toggled("filter", "Filter"), b.Small("filter_freq", "Freq", 44), b.Small("filter_width", "Width", 44), b.Small("mix", "Dry/Wet", 44)))));
    }

    /// <summary>
    /// Tuner editor: a wide display section, then a column holding the reference pitch, the
    /// Needle/Strobe view segments and the output mute toggle.
    /// </summary>
    private static Control Tuner(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The display takes the whole box so it can read live state, while the other controls are
        // plain parameter bindings.
        return PanelBuilder.H(3,
            b.Section(null, b.Display(new TunerDisplay(box), 230, 128), true),
            b.Section(null, PanelBuilder.V(3,
                b.Box("reference", "Reference A", 96),
                b.Segments("view", 2, 47, new[] { "Needle", "Strobe" }, null, 16),
                b.Toggle("mute", "Mute Output", 96))));
    }

    /// <summary>
    /// FM synth editor: an algorithm diagram, operator tabs A–D whose content depends on whether
    /// the algorithm pins that operator, and a Filter/LFO/Pitch page for the selected operator's
    /// modulator settings.
    /// </summary>
    private static Control FmSynth(PanelBuilder b, DeviceBoxViewModel box)
    {
        // These waveform glyph functions are gathered here but not read again within this method.
        Func<double, double>[] waves = { Glyph.Sine, Glyph.Triangle, Glyph.Saw, Glyph.Square };
        // op is the selected operator (0–3 for A–D), and page is the page tab (0 Filter, 1 LFO, 2
        // Pitch); both are captured and changed by the closures below.
        int op = 0, page = 0;
        // Holds the selected operator's envelope controls, which are rebuilt whenever op changes.
        var operatorHost = new ContentControl();
        // Holds the selected page's controls, which are rebuilt when op or page changes.
        var pageHost = new ContentControl();
        FmAlgorithmDisplay? diagram = null;
        ExcludedPicker? tabs = null;
        // Clicking an operator in the diagram and clicking an operator tab both set op and call
        // UpdateOperator, so the two selectors always agree.
        diagram = new FmAlgorithmDisplay(box, () => op, i => { op = i; UpdateOperator(); });
        // tabs must be assigned before UpdateOperator first runs, because UpdateOperator
        // dereferences it with the null-forgiving operator.
        tabs = b.Tabs(new[] { "A", "B", "C", "D" }, () => op, i => { op = i; UpdateOperator(); }, 34);
        // Fills both hosts for the initial operator A and page Filter before the layout is
        // returned.
        UpdateOperator();
        UpdatePage();

        // Rebuilds everything that depends on the selected operator, then refreshes the page so it
        // shows the new operator's parameter ids.
        void UpdateOperator()
        {
            // Recomputes which operator tabs the current algorithm excludes, so tab availability
            // follows algorithm changes each time an operator is selected.
            tabs!.Refresh(FmAlgorithm.Of(box).Excluded());
            // Clears the old page before the operator content is swapped, and UpdatePage below
            // fills it again.
            pageHost.Content = null;
            // A pinned operator (the algorithm keeps it as a carrier) offers no modulator
            // controls — editing a parameter the engine ignores would be actively misleading.
            operatorHost.Content = FmAlgorithm.Of(box).Context(op).Pinned
                ? b.Note(Glyph.Triangle, "Pinned as a carrier by the algorithm — it's always an output, so it's left unmodulated and has no modulator controls.")
                : PanelBuilder.V(3,
                    PanelBuilder.H(1, b.Small($"o{op}_level", "Level", 40), b.Small($"o{op}_attack", "Atk", 40), b.Small($"o{op}_release", "Rel", 40), b.Small($"o{op}_decay", "Dec", 40)),
                    PanelBuilder.H(1, b.Small($"o{op}_sustain", "Sus", 40), b.Small($"o{op}_velocity", "Vel", 40),
                        b.Small($"o{op}_level_velocity", "L·Vel", 40),
                        b.Small($"o{op}_keyscale", "KeyScl", 40)));
            // The page must be rebuilt here too, because its ids embed op; with op = 2, for
            // instance, the filter page binds o2_filter_cutoff.
            UpdatePage();
        }
        // Fills pageHost for operator op and page page, or leaves it blank when the operator is
        // acting as a carrier.
        void UpdatePage()
        {
            // && binds tighter than ||, so the page is blanked when the operator is a carrier, or
            // when it is pinned and its own mode text reads "Carrier".
            if (FmAlgorithm.Of(box).Context(op).IsCarrier ||
                FmAlgorithm.Of(box).Context(op).Pinned && box.Text($"o{op}_mode") == "Carrier")
            {
                // An empty Border rather than null, so the host keeps a child.
                pageHost.Content = new Border();   // a carrier has no page — show nothing
                return;
            }
            // Any page index other than 1 or 2 falls through to the filter page, so index 0 and
            // any unexpected value show filter controls.
            pageHost.Content = page switch
            {
                1 => PanelBuilder.V(3,
                    PanelBuilder.H(1, b.Choose($"o{op}_lfo1_shape", "", 46), b.Toggle($"o{op}_lfo1_sync", "Sync", 36), b.Choose($"o{op}_lfo1_division", "Rate", 60), b.Small($"o{op}_lfo1_rate", "Rate", 40)),
                    PanelBuilder.H(2, b.Small($"o{op}_lfo1_level_amount", "Level", 46), b.Small($"o{op}_lfo1_pitch_amount", "Pitch", 46)),
                    PanelBuilder.H(1, b.Choose($"o{op}_lfo2_shape", "", 46), b.Toggle($"o{op}_lfo2_sync", "Sync", 36), b.Choose($"o{op}_lfo2_division", "Rate", 60), b.Small($"o{op}_lfo2_rate", "Rate", 40)),
                    PanelBuilder.H(2, b.Small($"o{op}_lfo2_level_amount", "Level", 46), b.Small($"o{op}_lfo2_pitch_amount", "Pitch", 46))),
                2 => PanelBuilder.V(3,
                    PanelBuilder.H(3, b.Box($"o{op}_pitch_semitones", "Pitch", 50), b.Box($"o{op}_pitch_cents", "Fine", 50), b.Pitch($"o{op}_pitch_target", "Ratio", 110)),
                    PanelBuilder.H(2, b.Small($"o{op}_pitch_level_to_cents", "Level→Pit", 56), b.Small($"o{op}_pitch_keyscale", "KeyScale", 56),
                        b.When(b.Small($"o{op}_pitch_time", "Time", 56), () => box.Text($"o{op}_pitch_target") == "Fixed", $"o{op}_pitch_target"),
                        b.When(b.Choose($"o{op}_pitch_division", "Time", 56), () => box.Text($"o{op}_pitch_division") != "Free", $"o{op}_pitch_target"))),
                _ => PanelBuilder.V(3,
                    PanelBuilder.H(3, b.Choose($"o{op}_filter_mode", "Mode", 64), b.Box($"o{op}_filter_cutoff", "Freq", 58), b.Box($"o{op}_filter_drive", "Drive", 58)),
                    PanelBuilder.H(2, b.Small($"o{op}_filter_resonance", "Reso", 52), b.Small($"o{op}_filter_key_track", "KeyTrk", 52), b.Small($"o{op}_filter_level_to_cutoff", "Lvl→Frq", 52))),
            };
        }
        // The operator tabs and the page tabs sit in separate sections; the page tabs' setter
        // calls only UpdatePage, so changing the page leaves the operator controls untouched.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(diagram, 150, 98),
                PanelBuilder.H(2, b.Choose("algorithm", "Algorithm", 50), b.Small("feedback", "Feedback", 46), b.Small("tone", "Tone", 46))), true),
            b.Section(null, PanelBuilder.V(3, tabs, operatorHost)),
            b.Section(null, PanelBuilder.V(3, b.Tabs(new[] { "Filter", "LFO", "Pitch" }, () => page, i => { page = i; UpdatePage(); }, 44), pageHost)),
            b.Section(null, PanelBuilder.V(3,
                b.Knob("volume", "Volume", 54), b.Box("voices", "Voices", 54), b.Small("spread", "Spread", 54))));
    }

    /// <summary>
    /// Wavetable synth editor: tabbed oscillator and envelope sections around fixed unison, filter,
    /// LFO and output sections.
    /// </summary>
    private static Control Wavetable(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The two oscillators share one section, switched by tabs; the envelopes
        // share another the same way.
        int osc = 0, env = 0;
        // Rebuilt by UpdateOsc so that one section serves both oscillators.
        var oscHost = new ContentControl();
        var envHost = new ContentControl();
        // Builds the oscillator section for the selected tab by prefixing each parameter id with
        // osc1 or osc2.
        void UpdateOsc()
        {
            // Tab 0 maps to prefix osc1 and tab 1 to osc2, so tab 1 binds osc2_shape, osc2_semi
            // and so on.
            var p = osc == 0 ? "osc1" : "osc2";
            oscHost.Content = PanelBuilder.V(3,
                b.Display(new WavetableDisplay(box, p), 196, 74),
                PanelBuilder.H(2, b.Choose($"{p}_shape", "", 60), b.Toggle($"{p}_phaseMod", "PM", 40)),
                PanelBuilder.H(1, b.When(b.Box($"{p}_wt_position", "Position", 50), () => box.Text($"{p}_wt_source") == "WT File", $"{p}_wt_source"), b.Small($"{p}_position", "Position", 44), b.Small($"{p}_position_modulation", "Modulation", 44), b.Small($"{p}_warp_amount", "Warping", 44),
                    b.When(b.Choose($"{p}_warp_mode", "", 92), () => box.Text($"{p}_wt_source") == "WT File", $"{p}_wt_source")),
                PanelBuilder.H(1, b.Small($"{p}_pan", "Pan", 44), b.Box($"{p}_semi", "Semi", 44), b.Small($"{p}_fine", "Fine", 44), b.Choose($"{p}_memory", "Mem", 64)));
        }
        // Builds the envelope section for the selected tab with the same prefix approach.
        void UpdateEnv()
        {
            // The Amp tab edits the volume_* parameters and the Env 2 tab edits env2_*.
            var voice = env == 0 ? "volume" : "env2";
            envHost.Content = PanelBuilder.V(3,
                PanelBuilder.H(2, b.Small($"{voice}_attack", "Attack", 44), b.Small($"{voice}_decay", "Decay", 44)),
                PanelBuilder.H(2, b.Small($"{voice}_sustain", "Sustain", 44), b.Small($"{voice}_release", "Release", 44)));
        }
        // Both hosts are filled once up front so the first render is not empty; afterwards only
        // tab clicks rebuild them.
        UpdateOsc();
        UpdateEnv();
        // The two tab setters each rebuild only their own host, so switching oscillators keeps the
        // envelope tab as it was.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Tabs(new[] { "Osc 1", "Osc 2" }, () => osc, i => { osc = i; UpdateOsc(); }, 56),
                oscHost), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(1, b.Box("unison", "Unison", 50), b.Small("unison_detune", "Detune", 42)),
                PanelBuilder.H(1, b.Small("unison_width", "Width", 42), b.Small("sub_level", "Sub", 42), b.Small("noise_level", "Noise", 42)))),
            b.Section("Filter", PanelBuilder.V(3,
                b.Choose("filter_type", "", 132),
                PanelBuilder.H(1, b.Small("cutoff", "Freq", 42), b.Small("resonance", "Res", 42), b.Small("drive", "Drive", 42)),
                PanelBuilder.H(1, b.Small("filter_env", "Env 2", 42), b.Small("key_track", "Key", 42)))),
            b.Section(null, PanelBuilder.V(3,
                b.Tabs(new[] { "Amp", "Env 2" }, () => env, i => { env = i; UpdateEnv(); }, 56),
                envHost)),
            b.Section("LFO", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Choose("lfo_shape", "", 64), b.Toggle("lfo_sync", "Sync", 40)),
                PanelBuilder.H(1, b.Small("lfo_rate", "Rate", 40), b.Choose("lfo_division", "Rate", 44), b.Small("lfo_pos", "> Pos", 40)),
                PanelBuilder.H(1, b.Small("lfo_filter", "> Filter", 40), b.Small("lfo_pitch", "> Pitch", 40)))),
            b.Section(null, PanelBuilder.V(3, b.Knob("volume", "Volume", 54), b.Box("voices", "Voices", 54), b.Small("glide", "Glide", 54))));
    }

    /// <summary>
    /// Strata editor: a morph pad and scene tabs select one of four corners A–D, a per-corner tone
    /// section and a seven-page settings panel edit that corner, and buttons and drag-drop load a
    /// sample for the cloud.
    /// </summary>
    private static Control Strata(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Per-corner tweaking lives in one compact panel rather than four tall light
        // sections. Scene selection steers the morph pad; the parameter pages edit
        // the selected corner.
        int scene = 0, page = 0;
        // Holds the selected corner's tone controls, which UpdatePad rebuilds.
        var sceneHost = new ContentControl();
        var pageHost = new ContentControl();
        // Declared before assignment so the local functions can reference them; both are set
        // before UpdatePad and UpdatePage first run.
        ExcludedPicker? sceneTabs = null, pageTabs = null;
        StrataPadDisplay? pad = null;
        // Copies the edited corner's parameters to another corner or to all of them.
        var copy = new Button
        {
            Content = Icons.WithText(IconKind.ChevronDown, "Copy", true, 8),
            Height = 16, FontSize = 10, Padding = new Thickness(4, 0),
            Classes = { "liveTab" }, Name = "StrataCopyScene"
        };
        // Sets the hover hint shown for the copy button.
        Hint.SetText(copy, "Copy the edited scene's parameters to another corner or to all of them.");
        // Asks which corners should receive the edited scene's parameters, then copies them.
        copy.Click += async (_, _) =>
        {
            // rest holds the other three corner indices in ascending order; with scene = 1 it is
            // {0, 2, 3}.
            var rest = new[] { 0, 1, 2, 3 }.Where(i => i != scene).ToList();
            var names = new List<string> { "To all other corners" };
            // names[i + 1] labels rest[i]; with rest {0, 2, 3} the labels are "To A", "To C" and
            // "To D".
            names.AddRange(rest.Select(i => $"To {"ABCD"[i]}"));
            var choice = await MenuHost.ChoiceAsync(copy, names);
            if (choice is null) return;
            // Matches the chosen label back to its corner by index. With scene 1, picking "To C"
            // keeps only rest[1] = 2; picking the first entry copies to all three others.
            var targets = choice == names[0] ? rest : rest.Where((_, i) => names[i + 1] == choice).ToList();
            // Copies only when a target was found, so a label that matches no entry does nothing.
            if (targets.Count > 0) CopyScene(box, scene, targets);
        };
        // A loadable sample source for the cloud (Cloud Source → Sample); C3 plays
        // it at its own pitch.
        var load = new Button
        {
            Content = Icons.WithText(IconKind.Sample, "Load Sample", false, 9),
            Height = 16, FontSize = 10, Padding = new Thickness(4, 0), Classes = { "liveTab" },
            Name = "StrataLoadSample",
        };
        Hint.SetText(load, "Load an audio file for the cloud (Cloud Source → Sample); C3 plays it at its own pitch. You can also drop a file on the device.");
        // Loads a file picked from the dialog; the loop body breaks after the first path, so only
        // one file is used even if several are returned.
        load.Click += async (_, _) =>
        {
            // If nothing is picked the loop never runs and no sample changes.
            foreach (var path in await PickAudioFilesAsync(load))
            {
                box.LoadSample(path);
                break;
            }
        };
        // The loaded file's name.
        var sampleName = new TextBlock
        {
            FontSize = 9, Width = 96, TextTrimming = TextTrimming.CharacterEllipsis,
            Classes = { "sectionTitle" }, VerticalAlignment = VerticalAlignment.Center,
            Name = "StrataSampleName"
        };
        // Refreshes the sample-name label from the box's SamplePath text.
        void ShowSample()
        {
            var path = box.Text("SamplePath");
            // An empty path hides the label, so "no sample" is set but not displayed; otherwise
            // only the file name is shown, without its folder.
            sampleName.Text = path.Length == 0 ? "no sample" : System.IO.Path.GetFileName(path);
            sampleName.IsVisible = path.Length > 0;
        }
        // Sets the label once now and registers ShowSample with the builder under the SamplePath
        // key.
        ShowSample();
        b.OnBox("SamplePath", ShowSample);

        // One StrataPanel instance is reused for every page; it is handed the shared page host,
        // the load button and the name label, and UpdatePage sets its page and scene before each
        // show.
        var strataPages = new StrataPanel { b = b, box = box, pageHost = pageHost, load = load, sampleName = sampleName };
        // Picking a corner on the pad rebuilds both the corner tone section and the settings page,
        // because both bind ids for the chosen corner.
        pad = new StrataPadDisplay(box, () => scene, i => { scene = i; UpdatePad(); UpdatePage(); })
        {
            Name = "StrataPad"
        };

        // The scene tabs use the same setter as the pad, so either selector updates the other on
        // the next refresh.
        sceneTabs = b.Tabs(new[] { "A", "B", "C", "D" }, () => scene, i => { scene = i; UpdatePad(); UpdatePage(); }, 30);
        // The corner's controls split into a small tab set (the same pattern the
        // wavetable uses for its oscillator pair), with the scene tabs steering
        // whichever page is shown.
        pageTabs = b.Tabs(new[] { "Partials", "Cloud", "Res", "Unison", "Voice", "LFO", "FX" },
            () => page, i => { page = i; UpdatePage(); }, 46);
        // Initial fill of both hosts for corner A and the Partials page.
        UpdatePad();
        UpdatePage();

        // The Motion section swaps time controls on orbit_sync: a free time knob when sync is off
        // and a division choice when it is on.
        Control shell = PanelBuilder.H(3,
            b.Section(null, b.Display(pad, 136, 136), true),
            b.Section("Motion", PanelBuilder.V(3,
                PanelBuilder.H(1, b.Choose("orbit", "Orbit", 70), PanelBuilder.V(1.0, b.Spacer(12), b.Toggle("orbit_sync", "Sync", 34))),
                PanelBuilder.H(1,
                    b.When(b.Small("orbit_time", "Time", 38), () => !box.Toggle("orbit_sync"), "orbit_sync"),
                    b.When(b.Choose("orbit_division", "Time", 50), () => box.Toggle("orbit_sync"), "orbit_sync"),
                    b.Small("orbit_depth", "Depth", 38)),
                PanelBuilder.H(1, b.Small("evolve", "Evolve", 38), b.Small("evolve_time", "Time", 38)))),
            b.Section(null, PanelBuilder.V(3,
                // Every corner has the full tone set, so the picker is one header
                // with the copy action beside it rather than four separate headers.
                PanelBuilder.H(4, sceneTabs, copy),
                sceneHost)),
            b.Section(null, PanelBuilder.V(3, pageTabs, pageHost)),
            b.Section(null, PanelBuilder.V(3,
                b.Knob("volume", "Volume", 54), b.Choose("mode", "Mode", 54),
                b.Box("voices", "Voices", 54), b.BigToggle("freeze", IconKind.Freeze, "Freeze", 54, 22))));

        // Dropping an audio file on the device loads it as the cloud's sample.
        DragDrop.SetAllowDrop(shell, true);
        // Accepts a drag as a copy only when it carries at least one audio path; otherwise it
        // shows no-drop and leaves the event unhandled.
        shell.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // AudioPaths is evaluated twice, once for the effect and once for Handled, and both
            // use the same count > 0 test.
            e.DragEffects = DragFormats.AudioPaths(e.DataTransfer).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = DragFormats.AudioPaths(e.DataTransfer).Count > 0;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Loads the first audio path in the drop, the same single-file rule as the load button.
        shell.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            foreach (var path in DragFormats.AudioPaths(e.DataTransfer))
            {
                // Handled is set only when a path was loaded, so a drop with no audio continues to
                // route.
                box.LoadSample(path);
                e.Handled = true;
                break;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Rebuilds the corner tone section for the selected scene.
        void UpdatePad()
        {
            // Uses a lowercase corner letter as the parameter prefix; scene = 2 gives c, so the
            // controls bind c_amount, c_tilt and so on.
            var C = "abcd"[scene];
            // Refreshes the scene tab highlighting so it follows a selection made on the pad.
            sceneTabs!.Refresh();
            sceneHost.Content = PanelBuilder.V(3,
                PanelBuilder.H(2, b.Small($"{C}_amount", "Amount", 52), b.Small($"{C}_detune", "Detune", 52), b.Small($"{C}_fine", "Fine", 46), b.Small($"{C}_inharmonicity", "Inharm", 52)),
                PanelBuilder.H(1, b.Small($"{C}_brightness", "Bright", 46), b.Small($"{C}_tilt", "Tilt", 46), b.Small($"{C}_width", "Width", 46), b.Small($"{C}_velocity", "Feel", 46), b.Pitch($"{C}_transpose", "Pitch", 32)));
        }

        // Shows the settings page for the current page and corner through the shared StrataPanel.
        void UpdatePage()
        {
            // The settings pages are the Strata panel's (Partials, Cloud with the sample loader,
            // Res, Unison, Voice, LFO, FX), in the same tab order. A page rebuilt later takes the
            // loader and the sample name again, so they leave the previous page's panel first.
            (load.Parent as Panel)?.Children.Remove(load);
            (sampleName.Parent as Panel)?.Children.Remove(sampleName);
            // StrataPanel reads these fields when it builds the page, so they must be set before
            // ShowPage.
            strataPages.page = page;
            strataPages.scene = scene;
            strataPages.ShowPage();
        }

        // The drag-and-drop handlers are attached to this whole shell, so a file dropped anywhere
        // on the device loads it.
        return shell;
    }

    /// <summary>The Blackhole reverb — gravity and feedback give it size and
    /// sustain far beyond a room.</summary>
    private static Control Blackhole(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section("Cosmic Horizon", b.Display(new BlackholeDisplay(box), 110, 84), true),
            b.Section("Reverb", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Large("gravity", "Gravity", 56), b.Large("size", "Size", 56)),
                PanelBuilder.H(2, b.Knob("feedback", "Feedback", 56), b.Toggle("freeze", "Freeze", 56)))),
            b.Section("Tone", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("low_cut", "Lo Cut", 50), b.Knob("high_cut", "Hi Cut", 50)),
                b.Knob("pre_delay", "Predelay", 50))),
            b.Section("Modulation", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("mod_depth", "Depth", 50), b.Knob("mod_rate", "Rate", 50)),
                b.Knob("mix", "Dry/Wet", 54))));

    /// <summary>The Inflator — an envelope shaper and a protective clipper.</summary>
    private static Control Inflator(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section(null, b.Display(new InflatorDisplay(box), 140, 84), true),
            b.Section("Dynamics", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("input", "Input", 52), b.Large("effect", "Effect", 56), b.Knob("curve", "Curve", 52)),
                PanelBuilder.H(2, b.Toggle("clip_0db", "Clip 0dB", 60), b.Knob("output", "Output", 52)))));

    /// <summary>Two independently-pitched, time-delayed copies around the dry signal
    /// — unison, doubling and flange from one device.</summary>
    private static Control MicroPitch(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section(null, b.Display(new MicroPitchDisplay(box), 130, 84), true),
            b.Section("Voices", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("pitch_left", "Pitch L", 52), b.Knob("pitch_right", "Pitch R", 52)),
                PanelBuilder.H(2, b.Knob("delay_left", "Delay L", 52), b.Knob("delay_right", "Delay R", 52)))),
            b.Section("Tone & Mix", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("feedback", "Feedback", 50), b.Knob("tone", "Tone", 50)),
                PanelBuilder.H(2, b.Knob("width", "Width", 50), b.Knob("mix", "Dry/Wet", 54)))));

    /// <summary>
    /// Shimmer reverb editor: shimmer and pitch large knobs, decay and size, a colour section and
    /// modulation with the dry/wet mix.
    /// </summary>
    private static Control Shimmer(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section("Shimmer", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Large("shimmer", "Shimmer", 56), b.Large("pitch", "Pitch", 56)),
                PanelBuilder.H(2, b.Knob("decay", "Decay", 56), b.Knob("size", "Size", 56)))),
            b.Section("Color", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("damping", "Damping", 50), b.Knob("low_cut", "Lo Cut", 50)),
                b.Knob("tone", "Tone", 50))),
            b.Section("Modulation", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("mod_depth", "Depth", 50), b.Knob("mod_rate", "Rate", 50)),
                b.Knob("mix", "Dry/Wet", 54))));

    /// <summary>The shared impulse-response section (chosen IR + Reverse).</summary>
    private static Control ImpulseSection(PanelBuilder b, DeviceBoxViewModel box, string prefix, double width, double height)
    {
        // The display and the Reverse toggle both take the prefix, so one device can host more
        // than one impulse section with its own parameter ids.
        var display = new ImpulseDisplay(box, prefix);
        var chooser = new Button { Classes = { "liveTab" }, Width = 150, Name = "ImpulseChooser", HorizontalContentAlignment = HorizontalAlignment.Left };
        Hint.SetText(chooser, "Choose a built-in impulse response or load a file (WAV, AIFF or FLAC; mono, stereo or 4-channel true stereo).");
        // An icon-only button that loads an impulse file through the chooser helper, the same path
        // the chooser menu offers.
        var load = new Button { Classes = { "liveTab" }, Width = 26, Name = "ImpulseLoadButton",
            Content = Icons.Make(IconKind.Folder, 10) };
        Hint.SetText(load, "Load an impulse response file. You can also drop an audio file on the display.");
        // The chooser's menu and file loading are the impulse chooser's: factory impulses by
        // group with the current one checked, then loading a file.
        var impulses = new ImpulseChooser { box = box, chooser = chooser };
        // The chooser shows the impulse's name, not the carried file path.
        void Show() => chooser.Content = impulses.CurrentName();
        // Sets the label before the control is shown; it is set again on each attach to catch
        // changes made while detached.
        Show();
        // The display and the label follow every session change while the chooser is on screen,
        // and the handler is removed when it detaches.
        EventHandler changed = (_, _) => { display.Refresh(); Show(); };
        // Subscribes on attach and unsubscribes on detach, so a panel that is closed and reopened
        // never holds two subscriptions to the session.
        chooser.AttachedToVisualTree += (_, _) => { box.Owner.Session.Changed += changed; Show(); };
        chooser.DetachedFromVisualTree += (_, _) => box.Owner.Session.Changed -= changed;
        // Async lambda over the helper's load; the click handler returns at the first await and
        // resumes when loading completes.
        load.Click += async (_, _) => await impulses.LoadFileAsync();
        chooser.Click += impulses.OpenMenu;
        return b.Section("Impulse Response", PanelBuilder.V(4,
            b.Display(display, width, height),
            PanelBuilder.H(3, chooser, load, b.Toggle(prefix + "reverse", "Reverse", 56))), true);
    }

    /// <summary>
    /// Convolution reverb editor: the shared impulse section plus shape, wet-tone and mix sections.
    /// </summary>
    private static Control Convolution(PanelBuilder b, DeviceBoxViewModel box)
    {
        // An empty prefix means the impulse parameters carry no prefix, for example the toggle is
        // plain reverse.
        Control impulse = ImpulseSection(b, box, "", 240, 92);
        Control shape = b.Section("Shape", PanelBuilder.V(4,
            PanelBuilder.H(2, b.Large("size", "Size", 56), b.Large("decay", "Decay", 56)),
            PanelBuilder.H(2, b.Knob("start", "Start", 56), b.Knob("pre_delay", "Predelay", 56))));
        Control wet = b.Section("Wet", PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob("low_cut", "Lo Cut", 52), b.Knob("high_cut", "Hi Cut", 52)),
            PanelBuilder.H(2, b.Knob("width", "Stereo", 52), b.Knob("gain", "Gain", 52))));
        // The spacer pushes the lone dry/wet knob down inside its section.
        return PanelBuilder.H(3, impulse, shape, wet, b.Section(null, PanelBuilder.V(4, b.Spacer(24), b.Knob("mix", "Dry/Wet", 58))));
    }

    /// <summary>The pitch shifter: Fast or HQ mode, with a fixed or MIDI-driven pitch.</summary>
    private static Control PitchShifter(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new PitchShifterDisplay(box), 150, 66),
                b.Segments("mode", 2, 75, new[] { "Fast", "HQ" }, null, 16),
                b.Segments("pitch_mode", 2, 75, new[] { "Fixed", "MIDI" }, null, 16),
                MidiFrom(b, box, 150)), true),
            b.Section("Pitch", PanelBuilder.H(3, b.Large("pitch", "Pitch", 60), b.Knob("fine", "Fine", 52))),
            b.Section("Formant", PanelBuilder.V(3,
                b.Knob("formant", "Formant", 60),
                b.Toggle("preserve", "Keep", 60))),
            b.Section("Output", PanelBuilder.H(3, b.Knob("width", "Width", 52), b.Knob("mix", "Dry/Wet", 54))));


    /// <summary>
    /// Granular effect editor: display, freeze, buffer and voices; grain position and rate
    /// controls; a tabbed per-band section; and mix and output.
    /// </summary>
    private static Control Granular(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The selected tab index, which also picks the band number in every id of the tabbed
        // section.
        int page = 0;
        var host = new ContentControl();
        ExcludedPicker? tabs = null;
        void Update()
        {
            // Caption for the band choice; index 0 reads "Band 1".
            string band(int i) => $"Band {i + 1}";
            // Every id uses page + 1, so tab index 2 ("Mod 1") binds band3_mode, band3_ratio and
            // the other band3 parameters.
            host.Content = PanelBuilder.V(3,
                PanelBuilder.H(3, b.Choose($"band{page + 1}_mode", band(page), 90), b.Pitch($"band{page + 1}_ratio", "Ratio", 150), b.Small($"band{page + 1}_fine", "Fine", 52)),
                PanelBuilder.H(2, b.Small($"band{page + 1}_level", "Level", 48), b.Small($"band{page + 1}_pan", "Pan", 48), b.Small($"band{page + 1}_feedback", "FB", 48), b.Small($"band{page + 1}_delay", "Delay", 48)),
                PanelBuilder.H(3, b.Small($"band{page + 1}_filter", "Filter", 48), b.Small($"band{page + 1}_filter_type", "Type", 46), b.Small($"band{page + 1}_resonance", "Res", 48)));
        }
        // The tab setter rebuilds host for the new index; tabs is assigned here before it is
        // placed in the layout.
        tabs = b.Tabs(new[] { "Pitch", "Grain", "Mod 1", "Mod 2", "FB" }, () => page, i => { page = i; Update(); }, 38);
        // Fills the host for tab 0 so band1 controls show on first display.
        Update();

        // The density knob and the division choice are shown alternately on the sync toggle, so
        // only one rate control is visible at a time.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new GranularDisplay(box), 214, 92),
                PanelBuilder.H(3, PanelBuilder.V(1.0, b.Spacer(12), b.Toggle("freeze", "Freeze", 56)), b.Box("buffer", "Buffer", 56), b.Box("voices", "Voices", 50))), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("position", "Position", 44), b.Small("spray", "Spray", 44), b.Small("size", "Size", 44), b.Small("size_spread", "Spread", 44)),
                PanelBuilder.H(1, b.When(b.Small("density", "Density", 44), () => !box.Toggle("sync"), "sync"), b.When(b.Choose("division", "Rate", 44), () => box.Toggle("sync"), "sync"), b.Small("jitter", "Jitter", 44), PanelBuilder.V(1.0, b.Spacer(12), b.Toggle("sync", "Sync", 88))))),
            b.Section(null, PanelBuilder.V(3, tabs, host)),
            b.Section(null, PanelBuilder.V(3, b.Knob("mix", "Dry/Wet", 52), b.Knob("output", "Output", 52))));
    }

    /// <summary>Transpose Stretch — slices the input and re-times each slice
    /// (Stretch) or repeats it at a new rate (Transpose), with Freeze holding
    /// the slices.</summary>
    private static Control TransposeStretch(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new TransposeStretchDisplay(box), 204, 92),
                PanelBuilder.H(3, b.BigToggle("on", IconKind.Freeze, "On", 72, 30),
                    PanelBuilder.V(2, b.Choose("mode", "Mode", 60), b.Toggle("freeze", "Freeze", 60)))), true),
            b.Section("Slice", PanelBuilder.V(3,
                PanelBuilder.H(1, b.When(b.Choose("size", "Size", 54), () => box.Toggle("sync"), "sync"), b.When(b.Small("size_ms", "Size", 54), () => !box.Toggle("sync"), "sync"), PanelBuilder.V(1.0, b.Spacer(12), b.Toggle("sync", "Sync", 40))),
                PanelBuilder.H(1, b.Choose("retrigger", "Retrigger", 50), b.Choose("quantize", "Quantize", 46)))),
            b.Section("Stretch", PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("stretch", "Stretch", 44), b.Small("transpose", "Transpose", 48), b.Small("fine", "Fine", 40), b.Small("transients", "Transients", 48)),
                PanelBuilder.H(1, b.Small("smooth", "Smooth", 44), b.Small("texture", "Texture", 48), b.Small("grain", "Grain", 40)))),
            b.Section("Output", PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("feedback", "Feedback", 46), b.Small("low_cut", "Low Cut", 44), b.Small("high_cut", "High Cut", 44)),
                PanelBuilder.H(1, b.Small("mix", "Dry/Wet", 46), b.Small("wet_gain", "Wet", 44), b.Choose("mix_mode", "Mix", 56)))));
}
