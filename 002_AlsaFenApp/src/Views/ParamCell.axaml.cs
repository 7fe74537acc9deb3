using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlsaFen.App.Views
{
    /// <summary>An adaptive parameter cell: renders a parameter as a knob, value box,
    /// chooser, inline on/off toggle, or channel chooser. The default is adaptive — the
    /// variant comes from the parameter's own kind; `Variant` overrides it.
    /// Drag-to-change and double-click/Enter/digit keyboard entry (fine with Shift;
    /// Alt-click or Delete resets) ride on the DragNumberBox; each change is one undo
    /// step.</summary>
    public partial class ParamCell : UserControl
    {
        /// <summary>How the parameter is shown: Auto derives it from the parameter's own
        /// metadata; anything else is an explicit, project-managed override.</summary>
        public static readonly StyledProperty<ParamVariant> VariantProperty =
            AvaloniaProperty.Register<ParamCell, ParamVariant>(nameof(Variant), ParamVariant.Auto);

        /// <summary>A label that replaces the parameter's own name; null shows the name.</summary>
        public static readonly StyledProperty<string?> LabelProperty =
            AvaloniaProperty.Register<ParamCell, string?>(nameof(Label));

        private IDisposable? _gesture;

        /// <summary>The parameter whose PropertyChanged is subscribed right now (null
        /// while detached or without a parameter) — the subscription is rebound when
        /// the DataContext changes, and dropped on detach like the knob gesture, so a
        /// cell parked under a pooled row or kept alive across a reload can't read a
        /// stale subscription.</summary>
        private ParamViewModel? _observedParam;

        /// <summary>Whether the cell is in the visual tree. Gates the live observers:
        /// while detached nobody repaints from a parameter change; observers resume on
        /// the re-attach.</summary>
        private bool _attached;

        /// <summary>Live MIDI output names for channel menus, refreshed when opened.</summary>
        private static IReadOnlyList<string> _midiOutputNames = Array.Empty<string>();

        /// <summary>The diameter of the round dial.</summary>
        public const double StandardDialSize = 30;

        public ParamVariant Variant
        {
            get => GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public string? Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public ParamCell()
        {
            InitializeComponent();

            // A knob drag is one undo step: open a gesture when the drag starts, close it
            // when the drag ends (however it ends).
            Knob.DragStarted += (_, _) =>
            {
                // A drag that starts while a gesture is still open (a missed DragCompleted)
                // disposes the stale one first, so gestures never nest and each drag stays a
                // single undo step.
                _gesture?.Dispose();
                _gesture = Param?.BeginGesture();
            };
            Knob.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
            // SetPosition runs inside the gesture opened by DragStarted, so every intermediate
            // value of one drag folds into that one undo step.
            Knob.ValueChanging += (_, e) => Param?.SetPosition(e.Value);
            ToggleButton.Click += (_, _) => Param?.Toggle();

            // A cell entered by the pointer publishes a usage hint with its parameter.
            PointerEntered += (_, _) => Param?.RaiseUsageHint();
            ParameterLabel.SizeChanged += (_, _) => UpdateLabelTip();

            // The enum chooser is the chooser variant's editor: it opens on a single
            // click and choosing an option is one step, not two.
            Knob.ChooserRequested += (_, _) => { if (Param is { } param) EnumMenu(param).Open(Knob); };

            // With a modulation source armed, a press on a cell maps it as the target
            // instead of editing; outside that mode the event proceeds, so the cell's
            // own click handlers keep working. Tunnel preview, so the cell sees the
            // press before its children handle it.
            AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                // ModulationMapSource is checked before TryMapModulation so the press is only
                // consumed when a source is armed. Otherwise Handled stays false and the knob and
                // buttons receive the press as usual.
                if (Param is { } param
                    && TopLevel.GetTopLevel(this)?.DataContext is MainViewModel vm
                    && vm.ModulationMapSource != null
                    && vm.TryMapModulation(param))
                {
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);

            // The shared chooser for the channel variants: external ins/outs, MIDI output
            // ports, instrument inputs, and instrument outputs.
            OutputButton.Click += (_, _) =>
            {
                if (Param is { } param)
                {
                    var vm = TopLevel.GetTopLevel(this)?.DataContext as MainViewModel;
                    // The checks run in this order: external input, external output, MIDI output,
                    // instrument input, instrument output. A parameter that matches more than one
                    // flag gets the first matching menu.
                    var menu = param.IsExternalInput
                        ? ExternalChannelMenu(param, AvailableInputs(), "In", 1, vm)
                        : param.IsExternalOutput
                            ? ExternalChannelMenu(param, AvailableOutputs(), "Out", 3, vm)
                            : param.IsMidiOutput
                                ? MidiOutputMenu(param, RefreshMidiOutputs())
                                : param.IsInput
                                    ? InputMenu(param, AvailableInputs(), TopLevel.GetTopLevel(this)?.DataContext as MainViewModel)
                                    : OutputMenu(param, AvailableOutputs(), TopLevel.GetTopLevel(this)?.DataContext as MainViewModel);
                    menu.Open(OutputButton);
                }
            };
        }

        /// <summary>Refreshes the cached MIDI output names from the engine. Returns the
        /// list for this open.</summary>
        private IReadOnlyList<string> RefreshMidiOutputs()
        {
            if (TopLevel.GetTopLevel(this)?.DataContext is MainViewModel vm)
            {
                try
                {
                    // Names are cached in a static list shared by every cell, so one refresh
                    // serves all channel menus. On an EngineException the previous list is kept
                    // rather than emptied, so labels don't fall back to "not connected" on a
                    // transient failure.
                    _midiOutputNames = vm.Session.Engine.ListMidiOutputs().Select(o => IoNames.PortLabel(vm.MidiNames, o.Id, o.Name)).ToList();
                }
                catch (EngineException) { /* keep last known names */ }
            }
            return _midiOutputNames;
        }

        /// <summary>Label for a port-chooser value (cached; call after <see cref="RefreshMidiOutputs"/> on open).</summary>
        private static string MidiOutputLabel(ParamViewModel param)
        {
            // Rounds the stored value to the nearest whole port. Zero or below reads as Off; port
            // n shows the (n-1)th cached name. A port beyond the cached list keeps its number and
            // is marked not connected, so a stored choice stays visible while its device is
            // absent.
            int port = (int)System.Math.Round(param.Value);
            if (port <= 0)
            {
                return "Off";
            }
            return port <= _midiOutputNames.Count ? _midiOutputNames[port - 1] : $"Port {port} (not connected)";
        }

        /// <summary>The channel button's content: a MIDI port shows its device name,
        /// anything else the parameter's formatted value text.</summary>
        private object ChannelContent(ParamViewModel param) =>
            param.IsMidiOutput ? (object)MidiOutputLabel(param) : param.Format(param.Value);

        /// <summary>The chooser for an external input or output port: Off, then the
        /// channel pairs, then the single channels. Rows beyond the audio device's count
        /// are shown dimmed with a hint to enable them in Preferences.</summary>
        public static ContextMenu ExternalChannelMenu(ParamViewModel param, int available, string direction, int minChannel, MainViewModel? vm = null)
        {
            var menu = new ContextMenu();
            int current = (int)System.Math.Round(param.Value);
            void Add(string header, int value, bool open = true)
            {
                var item = new MenuItem { Header = header, Icon = value == current ? Icons.Check() : null, Opacity = open ? 1.0 : 0.5 };
                item.Click += (_, _) =>
                {
                    // Disposing the gesture at the end of the click closes the change as a single
                    // undo step.
                    using var gesture = param.BeginGesture();
                    param.SetValue(value);
                };
                menu.Items.Add(item);
            }

            // Each option reads "In 1/2" or "In 1", followed by the channel's configured
            // name when there is one.
            bool input = direction == "In";
            string Name(int n, int channels)
            {
                // The configured channel name is looked up with a zero-based index, while n here
                // is one-based.
                string extra = vm == null ? "" : IoNames.Name(vm.CurrentAudioIo, input, n - 1, channels);
                return (channels == 2 ? $"{direction} {n}/{n + 1}" : $"{direction} {n}") + (extra.Length > 0 ? "  " + extra : "");
            }

            // An option other than the current one is offered only while its channels
            // are enabled; a pair starting on an even channel is always offered.
            bool Open(int n, int channels, int value) =>
                value == current || vm == null || ((n - 1) % 2 != 0 && channels == 2)
                    || vm.IoEnabled(input, n - 1, channels);

            Add("Off", 0);
            menu.Items.Add(new Separator());

            // The listed channel range is the device's count, but never fewer than 8 and never
            // more than 64. With 2 available channels, rows 1–8 appear and rows 3–8 are dimmed;
            // with 100, the list stops at 64.
            int range = System.Math.Min(64, System.Math.Max(available, 8));
            // Pairs step by two from minChannel and are stored as 100 + first channel, so "In 1/2"
            // is 101 and "Out 3/4" is 103. This keeps the pair values apart from the
            // single-channel values 1..64. A pair is only listed when its second channel still
            // fits inside the range.
            for (int n = minChannel; n + 1 <= range; n += 2)
            {
                if (!Open(n, 2, 100 + n))
                {
                    continue;
                }
                Add(n + 1 <= available ? Name(n, 2) : Name(n, 2) + " (enable in Preferences)", 100 + n, open: n + 1 <= available);
            }
            menu.Items.Add(new Separator());
            for (int n = minChannel; n <= range; n++)
            {
                if (!Open(n, 1, n))
                {
                    continue;
                }
                Add(n <= available ? Name(n, 1) : Name(n, 1) + " (enable in Preferences)", n, open: n <= available);
            }
            return menu;
        }

        /// <summary>MIDI output: ordinal 1.. maps to ports; 0 = Off.</summary>
        public static ContextMenu MidiOutputMenu(ParamViewModel param, IReadOnlyList<string> names)
        {
            var menu = new ContextMenu();
            int current = (int)System.Math.Round(param.Value);
            void Add(string header, int value)
            {
                var item = new MenuItem { Header = header, Icon = value == current ? Icons.Check() : null };
                item.Click += (_, _) =>
                {
                    using var gesture = param.BeginGesture();
                    param.SetValue(value);
                };
                menu.Items.Add(item);
            }

            Add("Off", 0);
            menu.Items.Add(new Separator());
            for (int i = 1; i <= names.Count; i++)
            {
                Add(names[i - 1], i);
            }

            if (names.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No MIDI outputs", IsEnabled = false });
            }

            // A stored port beyond the current list is appended so the checkmark still marks the
            // current choice.
            if (current > names.Count)
            {
                Add($"Port {current} (not connected)", current);
            }
            return menu;
        }

        /// <summary>The output channel count from the engine (two without a main view model).</summary>
        private int AvailableOutputs() =>
            (TopLevel.GetTopLevel(this)?.DataContext as MainViewModel)?.Session.Engine.CvOutputs ?? 2;

        /// <summary>The audio device's input channel count (zero without a main view model).</summary>
        private int AvailableInputs() =>
            (TopLevel.GetTopLevel(this)?.DataContext as MainViewModel)?.Session.Engine.GetAudioStatus().InputChannels ?? 0;

        public static ContextMenu OutputMenu(ParamViewModel param, int available, MainViewModel? vm = null) => ChannelMenu(param, available, "Out", vm);
        public static ContextMenu InputMenu(ParamViewModel param, int available, MainViewModel? vm = null) => ChannelMenu(param, available, "In", vm);

        /// <summary>An instrument source port's chooser: Off first, then the channels up to
        /// the parameter's maximum (at most the larger of the device's count and eight);
        /// channels above the device's count are shown dimmed. Each option carries the
        /// channel's configured name.</summary>
        private static ContextMenu ChannelMenu(ParamViewModel param, int available, string direction, MainViewModel? vm = null)
        {
            var menu = new ContextMenu();
            int current = (int)System.Math.Round(param.Value);
            void Add(string header, int value, bool open = true)
            {
                var item = new MenuItem { Header = header, Icon = value == current ? Icons.Check() : null, Opacity = open ? 1.0 : 0.5 };
                // Unlike the other menus, this SetValue is not wrapped in a gesture.
                item.Click += (_, _) => param.SetValue(value);
                menu.Items.Add(item);
            }

            Add("Off", 0);
            menu.Items.Add(new Separator());
            // The parameter's maximum caps the list, as well as the max(available, 8) floor. With
            // Max 4 and 16 available, only channels 1–4 are offered.
            int range = System.Math.Min((int)param.Info.Max, System.Math.Max(available, 8));
            for (int n = 1; n <= range; n++)
            {
                string extra = vm == null ? "" : IoNames.Name(vm.CurrentAudioIo, direction == "In", n - 1, 1);
                string header = $"{direction} {n}" + (extra.Length > 0 ? "  " + extra : "");
                Add(n <= available ? header : header + " (enable in Preferences)", n, open: n <= available);
            }
            return menu;
        }

        /// <summary>A parameter's enumerated values as a menu: the current one marked,
        /// a pick is one single undo step.</summary>
        public static ContextMenu EnumMenu(ParamViewModel param)
        {
            var menu = new ContextMenu();
            // Enum options are indexed from 0, so the rounded value is compared directly with the
            // label index.
            int current = (int)System.Math.Round(param.Value);
            for (int i = 0; i < param.Info.EnumLabels.Count; i++)
            {
                // The loop index is copied into a local so each click handler captures its own
                // value.
                int value = i;
                var item = new MenuItem { Header = param.Info.EnumLabels[i], Icon = i == current ? Icons.Check() : null };
                item.Click += (_, _) =>
                {
                    using var gesture = param.BeginGesture();
                    param.SetValue(value);
                };
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>The variant that is actually rendered: a toggle parameter is a toggle,
        /// a channel parameter is the channel chooser unless a variant beyond the chooser
        /// is set, otherwise the explicit Variant wins and Auto falls back to the knob.</summary>
        public ParamVariant EffectiveVariant
        {
            get
            {
                var param = Param;
                // With no parameter bound, the knob is shown, so the cell always has a definite
                // variant.
                if (param == null)
                {
                    return ParamVariant.Knob;
                }
                if (param.IsToggle)
                {
                    return ParamVariant.Toggle;
                }

                // A channel parameter derives the channel variant rather than showing the
                // knob, which can neither choose an instrument output's channels nor an
                // external input's ports.
                bool forced = param.Info.Kind == DeviceParamKind.Channel
                    && Variant is ParamVariant.Auto or ParamVariant.Knob or ParamVariant.Box or ParamVariant.Chooser;
                return forced
                    ? ParamVariant.Channel
                    : (Variant == ParamVariant.Auto ? ParamVariant.Knob : Variant);
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == VariantProperty || change.Property == LabelProperty)
            {
                ApplyVariant();
            }
        }

        private void ApplyVariant()
        {
            var param = Param;
            if (param == null)
            {
                return;
            }

            var variant = EffectiveVariant;
            // All variant classes are cleared before one is added, so exactly one variant style
            // class is active at a time.
            foreach (var variantClass in new[] { "knob", "box", "chooser", "toggle" })
            {
                Classes.Remove(variantClass);
            }
            Classes.Add(variant switch
            {
                ParamVariant.Box => "box",
                ParamVariant.Chooser => "chooser",
                ParamVariant.Toggle => "toggle",
                _ => "knob",
            });

            bool dial = variant is ParamVariant.Knob or ParamVariant.Box or ParamVariant.Chooser;

            // A channel parameter (an instrument output's channel, an external input's
            // ports) is never a dial.
            dial = dial && !param.IsInterfaceChannel;
            Knob.IsDial = dial;
            Knob.IsChooser = variant == ParamVariant.Chooser;
            Knob.ShowFill = variant == ParamVariant.Box &&
                            param.Info.Kind is DeviceParamKind.Continuous or DeviceParamKind.Stepped;
            Knob.DialSize = StandardDialSize;
            // A dial gets 12 extra units of height beyond its diameter; a flat box is 16 high.
            Knob.Height = dial ? Knob.DialSize + 12 : 16;

            // The label shows the override or the parameter's name; the tooltip names it
            // in full when it is cut.
            string label = Label ?? param.Name;
            ParameterLabel.Text = label;
            ParameterLabel.IsVisible = variant != ParamVariant.Toggle && label.Length > 0;
            // Unlike the label above, an empty Label override falls back to the parameter's name,
            // so the toggle button is never left blank.
            ToggleButton.Content = Label is { Length: > 0 } ? Label : param.Name;
            UpdateLabelTip();
        }

        private void UpdateLabelTip()
        {
            var param = Param;
            if (param == null)
            {
                return;
            }
            // The tooltip shows the full name when an override replaces it or when trimming
            // collapsed a line; otherwise it is cleared.
            bool elided = ParameterLabel.Text != param.Name || ParameterLabel.TextLayout.TextLines.Any(line => line.HasCollapsed);
            ToolTip.SetTip(ParameterLabel, elided && param.Name.Length > 0 ? param.Name : null);
        }

        private ParamViewModel? Param => DataContext as ParamViewModel;

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Rebinding runs before the null check, so switching to a non-parameter DataContext
            // still drops the old subscription.
            ObserveParameter();

            var param = Param;
            if (param == null)
            {
                return;
            }

            // Wire formatting at the cell: the knob speaks positions, the parameter's
            // own formatter speaks position text.
            Knob.Formatter = position => param.Format(param.FromPosition(position));
            Knob.Parser = param.Parse;

            // Search the MIDI ports only while no names are cached; the chooser refreshes
            // them when it opens.
            if (param.IsMidiOutput && _midiOutputNames.Count == 0)
            {
                RefreshMidiOutputs();
            }

            OutputButton.Content = ChannelContent(param);
            ApplyVariant();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The flag must be set before ObserveParameter, which subscribes only while attached.
            _attached = true;
            ObserveParameter(); // resume the live reads after a detached stretch
            ApplyVariant(); // catch up on changes that landed while detached
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Drop the observer and end any open knob gesture before the base runs.
            _attached = false;
            ObserveParameter();
            // A drag interrupted by detaching would otherwise leave its undo gesture open.
            _gesture?.Dispose();
            _gesture = null;
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>Subscribes the current parameter's PropertyChanged (rebinding when
        /// the parameter changed while subscribed, dropping it while detached): a MIDI or
        /// remote value write can land while no widget has focus, and the knob text and
        /// the channel label re-read their values then.</summary>
        private void ObserveParameter()
        {
            if (_observedParam != null)
            {
                // The handler is always removed from the previously observed parameter, so the
                // cell never holds more than one subscription.
                _observedParam.PropertyChanged -= OnParameterChanged;
            }

            _observedParam = _attached ? Param : null;

            if (_observedParam != null)
            {
                _observedParam.PropertyChanged += OnParameterChanged;
            }
        }

        private void OnParameterChanged(object? sender, PropertyChangedEventArgs args)
        {
            var param = Param;
            if (param == null)
            {
                return;
            }

            // A name change during a live rename grows or shrinks the ParameterLabel,
            // which then reports SizeChanged — the tooltip follows in step.
            if (args.PropertyName == nameof(ParamViewModel.Name))
            {
                ApplyVariant();
                return;
            }
            if (args.PropertyName != nameof(ParamViewModel.Value))
            {
                return;
            }

            // A value change re-reads the knob's text and the channel button's label.
            Knob.RefreshText();
            OutputButton.Content = ChannelContent(param);
        }
    }
}
