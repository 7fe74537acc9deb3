/*
 * Holds the fields, layout constants and simple bindable properties that the other parts of
 * TrackViewModel read and write. The master is the instance with a null type; it starts with a
 * 28-pixel base height, not DefaultHeight. Every setter here is private except IsSelected's, so
 * values arrive through Update and UpdateMaster. Setters raise derived text or flag properties
 * only when Set reports a change.
 */
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// Presentation model for a track, return or master (the master has no type).
///
/// Views bind to plain public properties only; structure changes go through
/// <see cref="Update"/> or <see cref="UpdateMaster"/>. Clips are immutable
/// snapshots that are replaced wholesale.
/// </summary>
public sealed partial class TrackViewModel : ObservableObject
{
    /// <summary>
    /// Layout sizes in pixels; the Height setter clamps the base between MinHeight and MaxHeight.
    /// </summary>
    public const double DefaultHeight = 56;
    public const double MinHeight = 22;
    public const double MaxHeight = 400;
    public const double MixerRowMinHeight = 40;
    public const double AutomationRowHeight = 64;
    public const double TakeRowHeight = 54;

    /// <summary>
    /// Reserved ids addressing the channel's pre and strip sections as devices, used by Modules,
    /// IsModuleOn and ToggleModule.
    /// </summary>
    private const ulong PreDeviceId = ulong.MaxValue - 1;
    private const ulong StripDeviceId = ulong.MaxValue - 2;

    private readonly MainViewModel _owner;
    private int _number;
    private double _volumeDb;
    private double _pan;
    private bool _mute;
    private bool _solo;
    private bool _arm;
    private bool _isSelected;
    private ulong? _selectedClipId;
    private int _depth;
    private bool _isFolded;
    private bool _preFader;
    private double _truePeakHold;
    private bool _takeLanesExpanded;
    private bool _takeEditable;
    private ulong? _auditionTakeId;
    private bool _inlineMidiEditing;
    private bool _isFrozen;
    private bool _isDisabled;
    private AutomationLane? _shownLane;
    private DeviceParamInfo? _shownParam;
    private Func<double, string>? _shownFormat;
    private string _name = "";
    private string _color = "#8C8C8C";
    private IBrush _colorBrush = Brushes.Gray;
    private double _height = DefaultHeight;
    private IReadOnlyList<ClipModel> _clips = [];
    private string _outputText = "Master";
    /// <summary>
    /// Rebuilt wholesale by RefreshAutomation, never edited in place.
    /// </summary>
    public IReadOnlyList<AutomationRow> AutomationRows { get; private set; } = [];
    /// <summary>
    /// Last lane list seen by RefreshTakeRows, kept so its reference check can skip unchanged
    /// refreshes.
    /// </summary>
    private ImmutableList<TakeLaneModel> _takeModels = [];
    public IReadOnlyList<TakeLaneRow> TakeRows { get; private set; } = [];
    public ImmutableList<TrackAlternative> Alternatives { get; private set; } = [];
    public ObservableCollection<SendViewModel> Sends { get; } = new();
    public ObservableCollection<InsertSlotViewModel> Inserts { get; } = new();
    /// <summary>
    /// Volume with a -70..6 range is what shows until RefreshAutomation replaces it from the
    /// session.
    /// </summary>
    private AutomationTarget _shownTarget = AutomationTarget.Volume;
    private (double Min, double Max, bool Stepped) _range = (-70, 6, false);
    private string _letter = "";

    public TrackViewModel(MainViewModel owner, ulong id, TrackType? type)
    {
        _owner = owner;
        Id = id;
        Type = type;
        // A null type is the master, which starts at 28 pixels.
        if (type is null) _height = 28;
        // Created once per view model for this id; it is never replaced.
        Spectrum = new ChannelSpectrum(owner.Session.Engine, id);
    }

    public ChannelSpectrum Spectrum { get; }
    public ulong Id { get; }
    public TrackType? Type { get; }
    public bool IsMaster => Type is null;
    /// <summary>A track of the song (not the master).</summary>
    public bool IsTrack => !IsMaster;

    public int Number
    {
        get => _number;
        // A number change also refreshes ActivatorText.
        private set { if (Set(ref _number, value, nameof(Number))) Raise(nameof(ActivatorText)); }
    }

    public string Name
    {
        get => _name;
        private set => Set(ref _name, value, nameof(Name));
    }

    public string Color
    {
        get => _color;
        private set
        {
            // A colour string that does not parse falls back to a gray brush; the raw string is
            // still stored.
            if (Set(ref _color, value, nameof(Color)))
                ColorBrush = Avalonia.Media.Color.TryParse(value, out var parsed)
                    ? new SolidColorBrush(parsed)
                    : Brushes.Gray;
        }
    }

    public IBrush ColorBrush
    {
        get => _colorBrush;
        private set => Set(ref _colorBrush, value, nameof(ColorBrush));
    }

    public double VolumeDb
    {
        get => _volumeDb;
        private set { if (Set(ref _volumeDb, value, nameof(VolumeDb))) Raise(nameof(VolumeText)); }
    }
    public string VolumeText => Decibels.Format(VolumeDb);

    public double Pan
    {
        get => _pan;
        private set { if (Set(ref _pan, value, nameof(Pan))) Raise(nameof(PanText)); }
    }
    public string PanText => FormatPan(Pan);

    public bool Mute
    {
        get => _mute;
        // IsActive is the inverse of Mute and is raised with it.
        private set { if (Set(ref _mute, value, nameof(Mute))) Raise(nameof(IsActive)); }
    }
    public bool IsActive => !Mute;

    public bool Solo
    {
        get => _solo;
        private set => Set(ref _solo, value, nameof(Solo));
    }

    public bool Arm
    {
        get => _arm;
        private set => Set(ref _arm, value, nameof(Arm));
    }

    public bool IsSelected
    {
        get => _isSelected;
        // The only public setter here, so callers can change selection without a command.
        set => Set(ref _isSelected, value, nameof(IsSelected));
    }
}
