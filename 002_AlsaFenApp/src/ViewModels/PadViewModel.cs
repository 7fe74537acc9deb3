using System.IO;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// One pad of a Drum Rack (rack-out slot, MIDI note 36 + slot).
/// </summary>
public sealed class PadViewModel : ObservableObject
{
    readonly DeviceBoxViewModel _rack;
    /// <summary>
    /// Mute and Solo notify only when they change; ChokeText is raised only when the choke group
    /// differs.
    /// </summary>
    internal void Update(string? sample, bool mute, bool solo, int choke, string? synth = null)
    {
        // A synth or sample change raises every property derived from either, since SampleName and
        // HasContent read both fields.
        if (_sample != sample || _synth != synth) { _sample = sample; _synth = synth; Raise(nameof(Sample)); Raise(nameof(HasSample)); Raise(nameof(Synth)); Raise(nameof(HasContent)); Raise(nameof(SampleName)); }
        Mute = mute; Solo = solo;
        if (_choke != choke) { _choke = choke; Raise(nameof(ChokeText)); }
    }

    public PadViewModel(DeviceBoxViewModel rack, int index)
    {
        _rack = rack;
        Index = index;
    }

    public DeviceBoxViewModel Rack => _rack;

    /// <summary>Rack-out slot.</summary>
    public int Index { get; }

    /// <summary>MIDI note driving this pad.</summary>
    public int Note => 36 + Index;

    public string NoteName => NoteModel.Name(Note);

    string? _sample;
    public string? Sample => _sample;
    public bool HasSample => _sample is not null;

    string? _synth;
    /// <summary>The member's display name when it plays a synth; null when
    /// the member plays a sample instead.</summary>
    public string? Synth => _synth;
    /// <summary>The slot plays something — a sample or a synth.</summary>
    public bool HasContent => _synth is not null || _sample is not null;

    /// <summary>
    /// A synth name wins over the sample; a sample path shows its file name without extension, so
    /// "/kits/Kick 01.wav" gives "Kick 01".
    /// </summary>
    public string SampleName => _synth ?? (_sample is null ? "" : Path.GetFileNameWithoutExtension(_sample));

    bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    bool _mute;
    public bool Mute { get => _mute; private set => Set(ref _mute, value); }

    bool _solo;
    public bool Solo { get => _solo; private set => Set(ref _solo, value); }

    /// <summary>Mutes or unmutes the pad (its p{n}_mute parameter on the rack).</summary>
    public void ToggleMute()
    {
        // Parameter names are 1-based, so slot 0 sends "p1_mute". The inverse of the current state
        // goes to the rack before the local flag flips.
        _rack.SetParam($"p{Index + 1}_mute", Mute ? 0 : 1);
        Mute = !Mute;
    }

    /// <summary>Solos or unsolos the pad (its p{n}_solo parameter on the rack).</summary>
    public void ToggleSolo()
    {
        _rack.SetParam($"p{Index + 1}_solo", Solo ? 0 : 1);
        Solo = !Solo;
    }

    /// <summary>Looks for samples that fit in this pad's place.</summary>
    public void FindSamples() => _rack.FindFit(Index);

    /// <summary>Puts the drum synth model <paramref name="model"/> (a drumsynth.models name) on the pad,
    /// replacing its sample.</summary>
    public void SetSynth(string model)
    {
        var args = new System.Text.Json.Nodes.JsonObject
        {
            ["trackId"] = _rack.TrackId, ["pad"] = Index, ["model"] = model,
        };
        // A zero DeviceId is left out of the arguments.
        if (_rack.DeviceId != 0) args["deviceId"] = _rack.DeviceId;
        _rack.Owner.Execute("drumrack.setPadSynth", args);
    }

    /// <summary>Empties the pad.</summary>
    public void ClearPad() => _rack.ClearPad(Index);

    int _choke;
    /// <summary>
    /// Zero or negative means no choke group; group 2 shows "C2".
    /// </summary>
    public string ChokeText => _choke > 0 ? $"C{_choke}" : "";
}
