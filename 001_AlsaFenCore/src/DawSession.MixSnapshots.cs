using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Mix snapshots ──────────────

    /// <summary>The current (this generation's) mix snapshot of that name.</summary>
    private MixSnapshot FindSnapshot(string name) =>
        _snapshots.LastOrDefault(s => s.Generation == ProjectGeneration && s.Name == name)
        ?? throw new ArgumentException($"No mix snapshot named “{name}”.");

    /// <summary>
    /// The project as it sounds while a mix snapshot is heard: every track the snapshot holds
    /// takes the snapshot's levels, pans, sends, devices, channel, automation, mute and solo, and
    /// the master its master. The project itself stays as it is.
    /// </summary>
    private Project SnapshotPlaybackView(Project project)
    {
        if (_hearSnapshot is not (string name, long generation) || generation != ProjectGeneration
            || _snapshots.LastOrDefault(s => s.Generation == generation && s.Name == name) is not { } snapshot)
            return project;
        if (_snapshotView is var (source, view) && ReferenceEquals(source, project)) return view;
        view = project with
        {
            Tracks = project.Tracks.Select(t => snapshot.Tracks.TryGetValue(t.Id, out var state)
                ? t with
                {
                    VolumeDb = state.VolumeDb, Pan = state.Pan, Sends = state.Sends, Devices = state.Devices,
                    Racks = state.Racks, Channel = state.Channel, Automation = state.Automation,
                    Mute = state.Mute, Solo = state.Solo,
                }
                : t).ToImmutableList(),
            Master = snapshot.Master,
        };
        _snapshotView = (project, view);
        return view;
    }

    /// <summary>The mix loudness Auto Mix last heard; NaN when it has not listened.</summary>
    private double HeardMixLufs() => AutoMix?.Listening.Mix.Lufs ?? double.NaN;

    /// <summary>
    /// Keeps the whole mix as it is now under a name (every track's fader, pan, sends, devices,
    /// channel, automation, mute and solo, and the Master), until another project opens. The same
    /// name replaces the earlier one. The project does not change.
    /// </summary>
    public void SaveMixSnapshot(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length is < 1 or > 40) throw new ArgumentException("A snapshot name is 1–40 characters.");
        long generation = ProjectGeneration;
        _snapshots.RemoveAll(x => x.Name == name && x.Generation == generation);
        _snapshots.Add(new MixSnapshot(name, Project.Tracks.ToImmutableDictionary(t => t.Id, StateOf),
            Project.Master, generation, HeardMixLufs()));
        RaiseChanged();
    }

    /// <summary>
    /// Puts a snapshot back as one Undo step: every track it knows (or only the given ones; 0 is
    /// the Master) takes its state; tracks and clips made since stay.
    /// </summary>
    public void RecallMixSnapshot(string name, IReadOnlyCollection<ulong>? trackIds = null)
    {
        var snapshot = FindSnapshot(name);
        bool Wanted(ulong id) => trackIds is null || trackIds.Contains(id);
        Update(p => p with
        {
            Tracks = p.Tracks.Select(t => Wanted(t.Id) && snapshot.Tracks.TryGetValue(t.Id, out var st)
                ? t with
                {
                    VolumeDb = st.VolumeDb, Pan = st.Pan, Sends = st.Sends, Devices = st.Devices, Racks = st.Racks,
                    Channel = st.Channel, Automation = st.Automation, Mute = st.Mute, Solo = st.Solo,
                }
                : t).ToImmutableList(),
            Master = Wanted(0) ? snapshot.Master : p.Master,
        }, "Recall Mix Snapshot");
    }

    /// <summary>Plays a snapshot instead of the mix (no Undo step); null plays the mix again.</summary>
    public void HearMixSnapshot(string? name)
    {
        _hearSnapshot = name is null ? null : (FindSnapshot(name).Name, ProjectGeneration);
        _snapshotView = null;
        _sync.Apply(Project);
        RaiseChanged();
    }

    /// <summary>The snapshot being heard instead of the mix, or null.</summary>
    public string? HearingMixSnapshot =>
        _hearSnapshot is (string name, long generation) && generation == ProjectGeneration ? name : null;

    /// <summary>
    /// How far the snapshot's loudness is from the mix now, in dB, when Auto Mix heard both; null
    /// when it has not.
    /// </summary>
    public double? HearSnapshotMatchDb(string name)
    {
        double then = FindSnapshot(name).Lufs, now = HeardMixLufs();
        return double.IsFinite(then) && double.IsFinite(now) ? Math.Round(now - then, 1) : null;
    }

    /// <summary>Forgets a snapshot; hearing it stops.</summary>
    public void DeleteMixSnapshot(string name)
    {
        var snapshot = FindSnapshot(name);
        _snapshots.Remove(snapshot);
        if (HearingMixSnapshot == snapshot.Name) HearMixSnapshot(null);
        RaiseChanged();
    }

    /// <summary>What differs between two snapshots, or a snapshot and the mix now (b null).</summary>
    public IReadOnlyList<MixSnapshotDifference> CompareMixSnapshots(string a, string? b = null)
    {
        var first = FindSnapshot(a);
        var second = b is null
            ? new MixSnapshot("now", Project.Tracks.ToImmutableDictionary(t => t.Id, StateOf), Project.Master, ProjectGeneration, HeardMixLufs())
            : FindSnapshot(b);
        string Name(ulong id) => Project.FindTrack(id)?.Name ?? $"Track {id}";
        static string Db(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
        static string Devices(IEnumerable<DeviceModel> devices) => string.Join(", ", devices.Select(d => d.Name + (d.Bypass ? " (off)" : "")));
        var list = new List<MixSnapshotDifference>();
        foreach (ulong id in first.Tracks.Keys.Union(second.Tracks.Keys).Order())
        {
            if (!first.Tracks.TryGetValue(id, out var x)) { list.Add(new(id, Name(id), "track", "—", "present")); continue; }
            if (!second.Tracks.TryGetValue(id, out var y)) { list.Add(new(id, Name(id), "track", "present", "—")); continue; }
            void Add(string what, string from, string to) { if (from != to) list.Add(new(id, Name(id), what, from, to)); }
            Add("fader", Db(x.VolumeDb), Db(y.VolumeDb));
            Add("pan", x.Pan.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), y.Pan.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            foreach (ulong send in x.Sends.Keys.Union(y.Sends.Keys).Order())
                Add($"send {Name(send)}", x.Sends.TryGetValue(send, out var sx) ? Db(sx) : "—", y.Sends.TryGetValue(send, out var sy) ? Db(sy) : "—");
            Add("devices", Devices(x.Devices), Devices(y.Devices));
            foreach (var device in x.Devices.Where(d => y.Devices.Any(e => e.Id == d.Id && !Equals(e, d) && e.Type == d.Type)))
                Add($"{device.Name} settings", "before", "changed");
            if (!Equals(x.Channel, y.Channel)) Add("channel strip", "before", "changed");
            if (!x.Automation.SequenceEqual(y.Automation, new AutomationComparer())) Add("automation", $"{x.Automation.Count} lanes", $"{y.Automation.Count} lanes");
            Add("mute", x.Mute ? "on" : "off", y.Mute ? "on" : "off");
            Add("solo", x.Solo ? "on" : "off", y.Solo ? "on" : "off");
        }
        if (!Equals(first.Master, second.Master))
            list.Add(new(0, "Master", "master", "before", "changed"));
        return list;
    }
}
