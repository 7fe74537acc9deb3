/*
 * Holds the clip list and clip selection, pan text, input and monitor settings, and the Update and
 * UpdateMaster entry points. These entry points copy a track or master model snapshot into this
 * view model. Update copies fields in order and rebuilds Sends only when the sequence of return
 * ids changes. It finishes with take rows, inserts and automation, so those read the values just
 * copied. Input setters send channel + 1 in their commands; the stored channels are read as
 * zero-based, with a negative value meaning no input or all MIDI channels.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Globalization;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class TrackViewModel
{
    /// <summary>
    /// Crossfades are recomputed only when Set reports a new clip list.
    /// </summary>
    public IReadOnlyList<ClipModel> Clips
    {
        get => _clips;
        private set
        {
            if (!Set(ref _clips, value, nameof(Clips))) return;
            Crossfades = AudioCrossfade.Find(value);
            Raise(nameof(Crossfades));
        }
    }
    /// <summary>This track's crossfades.</summary>
    public IReadOnlyList<AudioCrossfade> Crossfades { get; private set; } = [];
    /// <summary>
    /// Set only by Update.
    /// </summary>
    public ulong? SelectedClipId
    {
        get => _selectedClipId;
        private set => Set(ref _selectedClipId, value, nameof(SelectedClipId));
    }
    private IReadOnlySet<ulong> _selectedClipIds = new HashSet<ulong>();
    public IReadOnlySet<ulong> SelectedClipIds
    {
        get => _selectedClipIds;
        private set
        {
            // Compared by content, so an equal set passed as a new instance raises nothing.
            if (_selectedClipIds.SetEquals(value)) return;
            _selectedClipIds = value;
            Raise(nameof(SelectedClipIds));
        }
    }
    public bool IsClipSelected(ulong clipId) => _selectedClipIds.Contains(clipId);
    internal void SetSelectedClips(IReadOnlySet<ulong> ids) => SelectedClipIds = ids;

    // pan: [-1,1], shown in steps of 2% (50 per side).
    public static string FormatPan(double pan)
    {
        // Example: -0.3 gives -15, shown as "15L". Math.Round rounds halves to even, so 0.01 gives
        // 0.5, which rounds to 0 and shows "C".
        int v = (int)Math.Round(pan * 50);
        return v == 0 ? "C" : v > 0 ? $"{v}R" : $"{-v}L";
    }

    public static double? ParsePan(string text) => NumericInput.Pan(text);

    private int _inputChannels = 2;
    public int InputChannels => _inputChannels;
    private int _midiInputChannel = -1;
    private string _midiInputPortId = "";
    private string _midiInputPortName = "";
    public int MidiInputChannel => _midiInputChannel;
    public string MidiInputPortId => _midiInputPortId;
    /// <summary>
    /// Falls back to the port id when the stored port name is empty.
    /// </summary>
    public string MidiInputPortName => IoNames.PortLabel(
        _owner.MidiNames, _midiInputPortId, string.IsNullOrEmpty(_midiInputPortName)
            ? _midiInputPortId : _midiInputPortName);
    private string MidiInputText
    {
        get
        {
            // With no port set, the channel shows one-based: channel 0 reads "MIDI Ch 1".
            if (_midiInputPortId.Length == 0)
                return _midiInputChannel < 0 ? "MIDI All" : $"MIDI Ch {_midiInputChannel + 1}";
            // Counts text elements so that combined characters are not split. Names longer than 6
            // elements are cut to 5 plus an ellipsis: "Keyboard" becomes "Keybo…".
            var s = new System.Globalization.StringInfo(MidiInputPortName);
            var name = s.LengthInTextElements > 6
                ? $"{s.SubstringByTextElements(0, 5)}…" : MidiInputPortName;
            return name + " · "
                + (_midiInputChannel < 0 ? "All" : IoNames.ChannelLabel(
                    _owner.MidiNames, _midiInputPortId, _midiInputChannel));
        }
    }
    private int _inputChannel;
    public int InputChannel => _inputChannel;
    /// <summary>
    /// The " !" mark appears when the input span runs past the available inputs. Channel 3 with 2
    /// channels on a 4-input device gives 3 + 2 = 5 &gt; 4.
    /// </summary>
    public string InputText => IsMidi ? MidiInputText
        : _inputChannel < 0 ? "No Input"
        : _owner.IoLabel(true, _inputChannel, _inputChannels) +
            (_inputChannel + _inputChannels > AvailableInputs ? " !" : "");

    /// <summary>Recomputes labels that depend on the current I/O configuration.</summary>
    internal void RefreshInputAvailability()
    {
        Raise(nameof(InputText));
        Raise(nameof(MidiInputPortName));
    }

    private MonitorMode _monitor = MonitorMode.Assisted;
    public MonitorMode Monitor => _monitor;
    public bool IsMonitoring => _monitor == MonitorMode.On;
    /// <summary>
    /// Toggles only between On and Assisted; any other mode becomes On.
    /// </summary>
    public void ToggleMonitor() => SetMonitor(IsMonitoring ? MonitorMode.Assisted : MonitorMode.On);
    public int AvailableInputs => _owner.InputChannelCount;
    public void SetInput(int channel, bool stereo) => _owner.Execute("track.setInput", new JsonObject
    {
        ["trackId"] = Id, ["channel"] = channel + 1, ["stereo"] = stereo
    });
    public void SetMidiInputChannel(int channel) => _owner.Execute(
        "track.setMidiInputChannel", new JsonObject
        {
            ["trackId"] = Id, ["channel"] = channel + 1
        });
    public void SetMidiInputPort(string id, string name = "") =>
        _owner.Execute("track.setMidiInputPort", new JsonObject
        {
            ["trackId"] = Id,
            ["portId"] = id,
            ["name"] = name
        });
    /// <summary>
    /// The local state changes and is raised before the command runs, so the button reflects it at
    /// once. Update later overwrites it from the model if the two differ. The mode is sent as its
    /// lower-case enum name.
    /// </summary>
    public void SetMonitor(MonitorMode mode)
    {
        _monitor = mode;
        Raise(nameof(Monitor));
        Raise(nameof(IsMonitoring));
        _owner.Execute("track.setMonitor", new JsonObject { ["trackId"] = Id, ["mode"] = mode.ToString().ToLowerInvariant() });
    }

    internal void Update(TrackModel model, int number, bool selected, ulong? selectedClipId, Project project)
    {
        // The selected-clip id and the selection flag come from the caller rather than from the
        // model.
        Depth = project.Depth(model);
        Output = model.Output;
        // 0 means Master and ulong.MaxValue means sends only. An output id the project cannot find
        // also reads "Master".
        string outputText = model.Output switch
        {
            0 => "Master",
            ulong.MaxValue => "Sends Only",
            _ => project.FindTrack(model.Output)?.Name ?? "Master"
        };
        OutputText = outputText;
        PreFader = model.PreFader;
        // Return tracks get no sends.
        var returns = model.IsReturn ? new List<TrackModel>()
            : project.Returns.ToList();
        // Rebuilds only when the ordered return ids differ; otherwise the existing SendViewModels
        // are updated in place.
        if (!Sends.Select(x => x.ReturnId).SequenceEqual(returns.Select(r => r.Id)))
        {
            Sends.Clear();
            foreach (var r in returns) Sends.Add(new SendViewModel(this, r.Id));
        }
        Raise(nameof(HasSends));
        foreach (var s in Sends)
            s.Update(
                project.ReturnLetter(s.ReturnId),
                project.FindTrack(s.ReturnId)?.Name ?? "",
                model.SendDb(s.ReturnId));
        _inputChannel = model.InputChannel;
        _inputChannels = model.InputChannels;
        _midiInputChannel = model.MidiInputChannel;
        _midiInputPortId = model.MidiInputPortId;
        _midiInputPortName = model.MidiInputPortName;
        Raise(nameof(MidiInputPortId));
        Raise(nameof(MidiInputPortName));
        Raise(nameof(MidiInputChannel));
        Raise(nameof(InputChannel));
        Raise(nameof(InputChannels));
        Raise(nameof(InputText));
        // Monitor is raised only when the model's value differs from the local one, including
        // after SetMonitor's early change.
        if (_monitor != model.Monitor)
        {
            _monitor = model.Monitor;
            Raise(nameof(Monitor));
            Raise(nameof(IsMonitoring));
        }
        Clips = model.Clips;
        SelectedClipId = selectedClipId;
        Number = number;
        Name = model.Name;
        Color = model.Color;
        VolumeDb = model.VolumeDb;
        Pan = model.Pan;
        Mute = model.Mute;
        Solo = model.Solo;
        Arm = model.Arm;
        IsSelected = selected;
        InstrumentName = model.Instrument?.DisplayName ?? "";
        IsFrozen = model.IsFrozen;
        IsDisabled = model.Disabled;
        IsHidden = model.Hidden;
        // Compared by list reference and active id, so a new list instance always re-raises.
        if (!ReferenceEquals(Alternatives, model.Alternatives) ||
            ActiveAlternative != model.ActiveAlternative)
        {
            Alternatives = model.Alternatives;
            ActiveAlternative = model.ActiveAlternative;
            Raise(nameof(HasAlternatives));
            Raise(nameof(AlternativeName));
        }
        // Runs after IsFrozen is copied, so take editability uses the new freeze state.
        RefreshTakeRows();
        if (HasClipsToRender != model.Clips.Count > 0)
        {
            HasClipsToRender = model.Clips.Count > 0;
            Raise(nameof(HasClipsToRender));
            Raise(nameof(CanFreeze));
        }
        // Runs before the automation refresh, which reads current state such as Sends and VolumeDb
        // for ShownStaticValue.
        Channel = model.Channel;
        UpdateInserts(model.Devices);
        RefreshAutomation();
    }

    /// <summary>
    /// Copies only the fields the master has; depth, sends, clips, inputs and take rows are left
    /// untouched.
    /// </summary>
    internal void UpdateMaster(MasterModel model, bool selected)
    {
        Name = "Master";
        VolumeDb = model.VolumeDb;
        Pan = model.Pan;
        IsSelected = selected;
        Channel = model.Channel;
        UpdateInserts(model.Devices);
        RefreshAutomation();
    }
}
