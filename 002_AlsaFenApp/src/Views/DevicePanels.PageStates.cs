/*
 * Holds the small per-panel state objects that the device panels wire into Avalonia event handlers
 * and visibility predicates, so each handler can reach its builder, host control and device
 * without capturing locals. Page, voice, band and layer selectors store an index and rebuild their
 * host's Content from the PanelBuilder each time that index changes. The session-backed panels
 * (modular host, room correction, drum synth) subscribe to the session's Changed event only while
 * attached to the visual tree, and post refreshes to the UI thread. Commands that change a device
 * go through the owner's Execute or ExecuteAsync with trackId and deviceId in a JsonObject.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AlsaFen.Core.RoomCorrection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    // ── Impulse response (convolution device) ────────────────────────────

    /// <summary>Impulse menu of the convolution device: factory impulses by
    /// group, then loading a file.</summary>
    private sealed partial class ImpulseChooser
    {
        /// <summary>
        /// Rebuilds the whole menu on every open, so the check mark always reflects the device's
        /// current impulse reference and not the one at creation time.
        /// </summary>
        internal void OpenMenu(object? sender, RoutedEventArgs e)
        {
            // The factory whose Reference equals this string gets the check icon; any other
            // factory gets none.
            string current = box.Owner.Session.ConvolutionReference(box.TrackId, box.DeviceId);
            var menu = new ContextMenu();
            // GroupBy keeps groups in the order their keys first appear in FactorySet, so submenus
            // follow the factory list order.
            foreach (IGrouping<string, ConvolutionImpulse.Factory> group in ConvolutionImpulse.FactorySet.GroupBy(FactoryGroupOf))
            {
                var header = new MenuItem { Header = group.Key };
                foreach (ConvolutionImpulse.Factory factory in group)
                {
                    // Each entry gets its own ImpulseItem carrying the factory id, because the
                    // Click handler signature gives no other way to know which factory was picked.
                    var item = new ImpulseItem { owner = this };
                    var entry = new MenuItem
                    {
                        Header = factory.Name,
                        Icon = factory.Reference == current ? Icons.Check() : null,
                    };
                    item.id = factory.Id;
                    entry.Click += item.Select;
                    header.Items.Add(entry);
                }
                menu.Items.Add(header);
            }
            menu.Items.Add(new Separator());
            var load = new MenuItem { Header = "Load File…" };
            // The ??= caches the LoadFileClicked delegate in dss on first use and reuses that same
            // instance on later opens.
            load.Click += dss ??= LoadFileClicked;
            menu.Items.Add(load);
            // Assigning the menu to chooser before opening anchors it to that control.
            chooser.ContextMenu = menu;
            menu.Open(chooser);
        }

        /// <summary>
        /// Async void because Click handlers must return void; control returns to the UI while
        /// LoadFileAsync runs.
        /// </summary>
        internal async void LoadFileClicked(object? sender, RoutedEventArgs e)
        {
            await LoadFileAsync();
        }
    }

    private sealed class ImpulseItem
    {
        public string id;
        public ImpulseChooser owner;

        internal void Select(object? sender, RoutedEventArgs e)
        {
            // Sends the factory id rather than the reference, with the track and device taken from
            // the owning chooser's box.
            owner.box.Owner.Execute("convolution.setFactoryImpulse", new JsonObject
            {
                ["trackId"] = owner.box.TrackId,
                ["deviceId"] = owner.box.DeviceId,
                ["id"] = id,
            });
        }
    }

    // ── Grain device pages ───────────────────────────────────────────────

    private sealed class GrainPages
    {
        public PanelBuilder b;
        public ContentControl host;
        public int page;
        public Control tabs;

        /// <summary>
        /// Any stored value at or above 0.5 counts as on; a missing value falls back to 0 and so
        /// reads as off.
        /// </summary>
        internal bool On(string id)
        {
            return b.Value(id, 0) >= 0.5;
        }

        /// <summary>
        /// Builds one modulator page for index n (1 or 2 from ShowPage), with every parameter id
        /// prefixed "mod{n}_", e.g. n = 2 gives "mod2_rate" and "mod2_sync".
        /// </summary>
        internal Control ModulatorPage(int n)
        {
            // A ModulatorSync per page gives the When predicates their own n, so they read
            // "mod{n}_sync" rather than the device-wide "sync" that GrainPages.Free and Synced
            // read.
            var sync = new ModulatorSync { pages = this, n = n };
            return PanelBuilder.V(3, new Control[]
            {
                PanelBuilder.H(2, new Control[]
                {
                    b.Choose($"mod{sync.n}_shape", "Shape", 66),
                    b.When(b.Small($"mod{sync.n}_rate", "Rate", 44), sync.Free, new[] { $"mod{sync.n}_sync" }),
                    b.When(b.Choose($"mod{sync.n}_division", "Rate", 54), sync.Synced, new[] { $"mod{sync.n}_sync" }),
                    PanelBuilder.V(1, new Control[] { b.Spacer(12), b.Toggle($"mod{sync.n}_sync", "Sync", 40) }),
                }),
                PanelBuilder.H(1, new Control[]
                {
                    b.Small($"mod{sync.n}_position", "Position", 44),
                    b.Small($"mod{sync.n}_pitch", "Pitch", 44),
                    b.Small($"mod{sync.n}_size", "Size", 44),
                }),
            });
        }

        /// <summary>
        /// Maps page 0 to pitch, 1 to window and filter, 2 and 3 to the two modulators, and any
        /// other value, negative included, to the feedback page.
        /// </summary>
        internal void ShowPage()
        {
            Control content;
            switch (page)
            {
                case 0:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(1, new Control[] { b.Small("pitch", "Pitch", 44), b.Small("pitch_spread", "Spread", 44), b.Small("reverse", "Reverse", 44) }),
                        b.Choose("scale", "Scale", 134),
                    });
                    break;
                case 1:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(2, new Control[] { b.Choose("window", "Window", 80), b.Small("shape", "Shape", 44), b.Small("pan_spread", "Pan", 44) }),
                        PanelBuilder.H(1, new Control[] { b.Choose("filter", "Filter", 62), b.Small("cutoff", "Cutoff", 42), b.Small("resonance", "Res", 40), b.Small("cutoff_spread", "Spread", 42) }),
                    });
                    break;
                case 2:
                    content = ModulatorPage(1);
                    break;
                case 3:
                    content = ModulatorPage(2);
                    break;
                default:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(1, new Control[] { b.Small("feedback", "Feedback", 52) }),
                        PanelBuilder.H(1, new Control[] { b.Small("fb_low_cut", "Low Cut", 48), b.Small("fb_high_cut", "High Cut", 48) }),
                    });
                    break;
            }
            // Replacing Content discards the previous page's controls; each visit builds fresh
            // ones from the builder's current values.
            host.Content = content;
        }

        /// <summary>
        /// Stores the index before ShowPage so the switch reads the new page.
        /// </summary>
        internal void Select(int index)
        {
            page = index;
            ShowPage();
            // Tab highlighting only happens when tabs is a StackPanel, and it assumes child i is
            // the tab for page i; any other control type leaves highlighting untouched.
            if (tabs is StackPanel strip)
            {
                for (int i = 0; i < strip.Children.Count; i++)
                {
                    strip.Children[i].Classes.Set("on", i == page);
                }
            }
        }

        internal int Page()
        {
            return page;
        }

        /// <summary>
        /// These read the device-wide "sync" parameter, unlike ModulatorSync, which reads the
        /// per-modulator one.
        /// </summary>
        internal bool Free()
        {
            return !On("sync");
        }

        internal bool Synced()
        {
            return On("sync");
        }
    }

    private sealed class ModulatorSync
    {
        public int n;
        public GrainPages pages;

        /// <summary>
        /// n is set once when ModulatorPage creates this object, so each modulator page checks only
        /// its own "mod{n}_sync".
        /// </summary>
        internal bool Free()
        {
            return !pages.On($"mod{n}_sync");
        }

        internal bool Synced()
        {
            return pages.On($"mod{n}_sync");
        }
    }

    private sealed class SyncSwitch
    {
        public PanelBuilder b;

        /// <summary>
        /// Uses the same 0.5 threshold and 0 default as GrainPages.On, applied to this builder's
        /// "sync" value.
        /// </summary>
        internal bool Synced()
        {
            return b.Value("sync", 0) >= 0.5;
        }

        internal bool Free()
        {
            return !Synced();
        }
    }

    // ── Harmonizer voices ────────────────────────────────────────────────

    private sealed class HarmonizerVoices
    {
        /// <summary>
        /// Zero-based; ShowVoice turns it into the one-based number used in ids and labels.
        /// </summary>
        public int voice;
        public ContentControl host;
        public PanelBuilder b;
        public HarmonizerDisplay display;
        public Control tabs;

        internal void ShowVoice()
        {
            // For example voice = 2 gives n = 3, so the ids are "v3_on", "v3_interval" and so on,
            // and the toggle reads "Voice 3".
            int n = voice + 1;
            host.Content = PanelBuilder.V(3, new Control[]
            {
                PanelBuilder.H(3, new Control[]
                {
                    PanelBuilder.V(1, new Control[] { b.Spacer(12), b.Toggle($"v{n}_on", $"Voice {n}", 64) }),
                    b.Box($"v{n}_interval", "Interval", 56),
                    b.Box($"v{n}_detune", "Detune", 56),
                }),
                PanelBuilder.H(1, new Control[]
                {
                    b.Small($"v{n}_level", "Level", 44),
                    b.Small($"v{n}_pan", "Pan", 44),
                    b.Small($"v{n}_delay", "Delay", 44),
                    b.Small($"v{n}_formant", "Formant", 44),
                }),
            });
            // The display is optional; when one is set it is redrawn so it can follow the newly
            // shown voice.
            display?.InvalidateVisual();
        }

        /// <summary>
        /// Same pattern as GrainPages.Select: store the index, rebuild, then set the "on" class on
        /// the tab whose position equals the voice.
        /// </summary>
        internal void Select(int index)
        {
            voice = index;
            ShowVoice();
            if (tabs is StackPanel strip)
            {
                for (int i = 0; i < strip.Children.Count; i++)
                {
                    strip.Children[i].Classes.Set("on", i == voice);
                }
            }
        }

        internal int Voice()
        {
            return voice;
        }

        /// <summary>
        /// Returns the same field as Voice.
        /// </summary>
        internal int DisplayedVoice()
        {
            return voice;
        }
    }

    // ── Modular host (patch summary + exposed knob banks) ────────────────

    private sealed class ModularHost
    {
        public DeviceBoxViewModel box;
        public TextBlock summary;
        /// <summary>
        /// Handler that Attach adds to and Detach removes from the session's Changed event; it must
        /// stay the same instance for the removal to succeed.
        /// </summary>
        public EventHandler changed;

        internal void OpenEditor(object? sender, RoutedEventArgs e)
        {
            box.Owner.OpenModularEditor(box.TrackId, box.DeviceId);
        }

        /// <summary>
        /// The summary shows module and cable counts on two lines, e.g. "5 modules\n7 cables".
        /// </summary>
        internal void RefreshSummary()
        {
            try
            {
                ModularPatch patch = box.Owner.Session.ModularPatchOf(box.TrackId, box.DeviceId);
                summary.Text = $"{patch.Modules.Count} modules\n{patch.Cables.Count} cables";
            }
            catch (ArgumentException)
            {
                summary.Text = "";
            }
        }

        internal void OnChanged(object? sender, EventArgs e)
        {
            // Posting rather than calling directly keeps the TextBlock update on the UI thread
            // whichever thread raises Changed.
            Dispatcher.UIThread.Post(RefreshSummary);
        }

        /// <summary>
        /// Subscribing only while in the visual tree keeps a detached panel from receiving session
        /// events.
        /// </summary>
        internal void Attach(object? sender, VisualTreeAttachmentEventArgs e)
        {
            box.Owner.Session.Changed += changed;
        }

        internal void Detach(object? sender, VisualTreeAttachmentEventArgs e)
        {
            box.Owner.Session.Changed -= changed;
        }
    }

    private sealed class ModularGenerate
    {
        public Button generate;
        public ModularHost modular;

        /// <summary>
        /// Builds a new menu on every click, so the generate options are filled from the owner's
        /// current state for this track and device.
        /// </summary>
        internal void Open(object? sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            ModularGenerateMenu.Fill(menu, modular.box.Owner, modular.box.TrackId, modular.box.DeviceId);
            menu.Open(generate);
        }
    }

    /// <summary>Exposed module knobs, eight per bank, four per row.</summary>
    private sealed class ModularBankPager
    {
        /// <summary>
        /// Identifies this device in ModularBanks, where ShowBank records the bank last shown.
        /// </summary>
        public (ulong, ulong) key;
        public int bank;
        public TextBlock title;
        public int pages;
        public Button previous;
        public Button next;
        public StackPanel host;
        public List<ParamViewModel> exposed;
        public PanelBuilder b;

        internal void ShowBank()
        {
            // Stores the bank before drawing so the current position is kept under key.
            ModularBanks[key] = bank;
            title.Text = $"Bank {bank + 1}/{pages}";
            // Previous and Next do no bounds checks of their own; they rely on these flags
            // disabling the buttons at the first and last bank.
            previous.IsEnabled = bank > 0;
            next.IsEnabled = bank < pages - 1;
            host.Children.Clear();
            // Slices eight knobs per bank, then rows of four; with 11 exposed and bank 1 this
            // takes items 8 to 10 and makes one row of three.
            var page = exposed.Skip(bank * 8).Take(8).ToList();
            for (int i = 0; i < page.Count; i += 4)
            {
                host.Children.Add(PanelBuilder.H(2, page.Skip(i).Take(4).Select(ExposedKnob).ToArray()));
            }
        }

        internal Control ExposedKnob(ParamViewModel p)
        {
            var name = p.Info.Name;
            // The label is the text after the last '·', trimmed, e.g. "Filter · Cutoff" becomes
            // "Cutoff"; with no '·', LastIndexOf gives -1, the slice starts at 0 and the whole
            // name is kept.
            Control knob = b.Knob(p.Info.Id, name[(name.LastIndexOf('·') + 1)..].Trim(), 46);
            Hint.SetText(knob, $"{name} (P{ModularExposed.SlotOf(p.Info.Id)}): a module knob exposed in the patch editor.");
            return knob;
        }

        internal void Previous(object? sender, RoutedEventArgs e)
        {
            bank--;
            ShowBank();
        }

        internal void Next(object? sender, RoutedEventArgs e)
        {
            bank++;
            ShowBank();
        }
    }

    // ── Exciter bands ────────────────────────────────────────────────────

    private sealed class ExciterBands
    {
        public int band;
        public PanelBuilder b;
        public ContentControl host;

        internal void ShowBand()
        {
            // Re-clamps the stored band each time it is drawn, so a band chosen earlier still fits
            // if the "bands" value has since been lowered.
            band = Math.Min(band, (int)Math.Round(b.Value("bands", 3)));
            // Parameter ids are one-based: band 0 uses "band1_mode", "band1_drive" and so on.
            string prefix = $"band{band + 1}";
            host.Content = b.Section($"Band {band + 1}", PanelBuilder.V(3, new Control[]
            {
                b.Segments(prefix + "_mode", 3, 54, ExciterLayout.ModeNames, null, 16),
                PanelBuilder.H(3, new Control[]
                {
                    b.Large(prefix + "_drive", "Amount", 60),
                    PanelBuilder.V(2, new Control[]
                    {
                        b.Knob(prefix + "_blend", "Blend", 54),
                        PanelBuilder.H(2, new Control[] { b.Toggle(prefix + "_on", "On", 30), b.Toggle(prefix + "_solo", "S", 22) }),
                    }),
                }),
            }), false);
        }

        internal int Band()
        {
            return band;
        }

        internal void SelectBand(int i)
        {
            // The clamp allows an index equal to the stored "bands" value, one less than the band
            // count, so a stored 3 (four bands) lets an index of 3 show "Band 4".
            band = Math.Min(i, (int)Math.Round(b.Value("bands", 3)));
            ShowBand();
        }
    }

    // ── Generator layers and effects ─────────────────────────────────────

    private sealed class GeneratorPages
    {
        public ContentControl layerHost;
        public int layer;
        public PanelBuilder b;
        public ContentControl fxHost;
        public int fx;

        /// <summary>
        /// Layer 0 is noise, 1 tone, 2 roll, and any other value the impact layer; every parameter
        /// id carries that layer's prefix.
        /// </summary>
        internal void ShowLayer()
        {
            Control content;
            switch (layer)
            {
                case 0:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(2, new Control[] { b.Small("noise_level", "Level", 44), b.Small("noise_color", "Color", 44), b.Small("noise_reso", "Reso", 44) }),
                        b.Segments("noise_filter", 3, 44, new[] { "LP", "BP", "HP" }, null, 16),
                        PanelBuilder.H(2, new Control[] { b.Box("noise_from", "From", 64), b.Box("noise_to", "To", 64) }),
                    });
                    break;
                case 1:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(2, new Control[] { b.Small("tone_level", "Level", 44), b.Box("tone_from", "From", 46), b.Box("tone_to", "To", 46) }),
                        b.Segments("tone_wave", 5, 27, new[] { "Saw", "Sq", "Sin", "SS", "Shp" }, null, 16),
                        PanelBuilder.H(1, new Control[] { b.Small("tone_voices", "Voices", 40), b.Small("tone_detune", "Det.", 40), b.Small("tone_detune_end", "End", 40), b.Small("tone_open", "Open", 40) }),
                    });
                    break;
                case 2:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(2, new Control[] { b.Small("roll_level", "Level", 44), b.Choose("roll_from", "From", 46), b.Choose("roll_to", "To", 46) }),
                        PanelBuilder.H(1, new Control[] { b.Small("roll_tone", "Tone", 40), b.Small("roll_pitch", "Pitch", 40), b.Small("roll_snap", "Snap", 40), b.Small("roll_decay", "Decay", 40) }),
                    });
                    break;
                default:
                    content = PanelBuilder.V(3, new Control[]
                    {
                        PanelBuilder.H(2, new Control[] { b.Small("impact_level", "Level", 44), b.Small("impact_pitch", "Pitch", 44), b.Small("impact_drop", "Drop", 44) }),
                        b.Segments("impact_pos", 3, 44, new[] { "Auto", "Start", "End" }, null, 16),
                        PanelBuilder.H(2, new Control[] { b.Small("impact_decay", "Decay", 66), b.Small("impact_noise", "Noise", 66) }),
                    });
                    break;
            }
            layerHost.Content = content;
        }

        /// <summary>
        /// Two effect pages only: fx 0 shows gate and width, and any other value shows echo, space,
        /// drive and output.
        /// </summary>
        internal void ShowFx()
        {
            fxHost.Content = fx == 0
                ? PanelBuilder.V(3, new Control[]
                {
                    PanelBuilder.H(2, new Control[] { b.Small("gate_amount", "Gate", 40), b.Choose("gate_from", "From", 44), b.Choose("gate_to", "To", 44) }),
                    PanelBuilder.H(2, new Control[] { b.Small("spin", "Spin", 40), b.Small("width_from", "Width", 44), b.Small("width_to", "→", 44) }),
                })
                : PanelBuilder.V(3, new Control[]
                {
                    PanelBuilder.H(2, new Control[] { b.Small("echo_mix", "Echo", 40), b.Choose("echo_div", "Time", 44), b.Small("echo_fb", "Fdbk", 44) }),
                    PanelBuilder.H(2, new Control[] { b.Small("space_mix", "Space", 40), b.Small("space_size", "Size", 44), b.Toggle("space_grow", "Grow", 44) }),
                    PanelBuilder.H(2, new Control[] { b.Small("drive", "Drive", 64), b.Small("output", "Output", 64) }),
                });
        }

        internal int Layer()
        {
            return layer;
        }

        /// <summary>
        /// Unlike GrainPages.Select, these selectors set no tab classes; they only store the index
        /// and rebuild their host.
        /// </summary>
        internal void SelectLayer(int i)
        {
            layer = i;
            ShowLayer();
        }

        internal int Fx()
        {
            return fx;
        }

        internal void SelectFx(int i)
        {
            fx = i;
            ShowFx();
        }
    }

    // ── Room correction ──────────────────────────────────────────────────

    /// <summary>Room correction summary and measuring; the graph and summary
    /// are only rebuilt when the device's text changed.</summary>
    private sealed class RoomCorrectionPanel
    {
        public DeviceBoxViewModel box;
        /// <summary>
        /// Last device text drawn; Refresh compares against it to skip rebuilding the graph and
        /// summary when nothing changed.
        /// </summary>
        public string? shown;
        public RoomCorrectionGraph graph;
        public TextBlock summary;
        public EventHandler changed;
        public Button measure;
        public TextBlock status;

        internal void OpenEditor(object? sender, RoutedEventArgs e)
        {
            box.Owner.OpenRoomCorrectionEditor(box.TrackId, box.DeviceId);
        }

        internal void Refresh()
        {
            try
            {
                DawSession session = box.Owner.Session;
                string text = session.RoomCorrectionText(box.TrackId, box.DeviceId);
                // Returning early on equal text avoids rebuilding the graph on each session change
                // unrelated to this device.
                if (text == shown) { return; }
                shown = text;
                RoomCorrectionState state = session.RoomCorrectionOf(box.TrackId, box.DeviceId);
                RoomCurves curves = session.RoomCorrectionCurves(box.TrackId, box.DeviceId, 0);
                // Curves are passed only when at least one measured position exists; otherwise the
                // graph gets null, and the remaining series and bands are passed empty.
                graph.SetData(
                    curves.Summary.Positions > 0 ? curves : null, Array.Empty<float[]>(),
                    Array.Empty<RoomBand>(),
                    state.LowHz, state.HighHz);
                // Shows per-channel position counts, FIR or the band count, and the preamp to one
                // decimal, e.g. "L 2 · R 3 pos · 10 bands · -3.5 dB".
                summary.Text = curves.Summary.Valid
                    ? $"L {state.Count(0)} · R {state.Count(1)} pos · {(state.Mode == "fir" ? "FIR" : $"{curves.Summary.Bands} bands")} · {curves.Summary.PreampDb:0.0} dB"
                    : "Not measured";
            }
            catch (ArgumentException)
            {
                summary.Text = "";
            }
        }

        internal void OnChanged(object? sender, EventArgs e)
        {
            // Posted to the UI thread for the same reason as ModularHost.OnChanged.
            Dispatcher.UIThread.Post(Refresh);
        }

        internal void Attach(object? sender, VisualTreeAttachmentEventArgs e)
        {
            box.Owner.Session.Changed += changed;
        }

        internal void Detach(object? sender, VisualTreeAttachmentEventArgs e)
        {
            box.Owner.Session.Changed -= changed;
        }

        /// <summary>
        /// Disables the button for the whole run so a second measurement cannot start while one is
        /// pending.
        /// </summary>
        internal async void Measure(object? sender, RoutedEventArgs e)
        {
            measure.IsEnabled = false;
            status.Text = "Measuring…";
            try
            {
                JsonNode? earlier = await box.Owner.ExecuteAsync(
                    "roomcorrection.measure",
                    new JsonObject { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId });
                // A JsonObject result reports how many positions were added, e.g. "+2 measured";
                // any other result, null included, shows "Failed".
                status.Text = earlier is JsonObject result ? $"+{result["added"]} measured" : "Failed";
                // On a null result the tooltip carries the owner's InfoText; any non-null result
                // clears it.
                ToolTip.SetTip(status, earlier == null ? box.Owner.InfoText : null);
            }
            finally { measure.IsEnabled = true; }
        }
    }

    // ── Drum synth model selection ───────────────────────────────────────

    private sealed class DrumModelChoice
    {
        public DeviceBoxViewModel box;
        /// <summary>
        /// Passed unchanged to SetDrumModel together with the chosen model's name.
        /// </summary>
        public int? pad;
        public DrumSynthModel model;
        public ComboBox combo;
        public List<DrumSynthModel> models;

        internal void Choose(DrumSynthModel chosen)
        {
            box.SetDrumModel(chosen.Name, pad);
        }

        internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Ignores indexes outside the list, which includes -1 for no selection, and the model
            // already in place, so SetDrumModel is not called again for it.
            if (combo.SelectedIndex >= 0 && combo.SelectedIndex < models.Count && models[combo.SelectedIndex] != model)
            {
                Choose(models[combo.SelectedIndex]);
            }
        }
    }

    private sealed class DrumKindChoice
    {
        public DrumKind type;
        public DrumModelChoice choice;

        internal void Select()
        {
            // Only a change of kind picks a new model, namely DrumSynthLayout's first model of
            // that kind; selecting the current kind keeps the current model.
            if (type != choice.model.Kind)
            {
                choice.Choose(DrumSynthLayout.First(type));
            }
        }
    }

    private sealed class DrumSynthHost
    {
        public PanelBuilder b;
        public int shown;
        public ContentControl host;
        public DeviceBoxViewModel box;

        internal void Refresh()
        {
            // The stored model value is rounded to the nearest whole index before comparing, so a
            // value of 2.6 counts as model 3.
            int model = (int)Math.Round(b.Value("model", 0));
            // Rebuilding only on a model change keeps the current controls in place while other
            // parameters move.
            if (model == shown) { return; }
            shown = model;
            host.Content = PanelBuilder.H(3, DrumSynthControls(b, box, "", 0, null));
        }

        /// <summary>
        /// Defers Refresh to the UI thread, so it can be called from threads that may not touch
        /// controls.
        /// </summary>
        internal void Post()
        {
            Dispatcher.UIThread.Post(Refresh);
        }
    }
}
