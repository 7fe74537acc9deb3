using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Reports ──────────────

    /// <summary>Where an output goes, by name: the master, nowhere, or the track's name.</summary>
    private static string TrackText(Project project, ulong id) => id switch
    {
        TrackModel.MasterOutput => "Master",
        TrackModel.NoOutput => "none",
        _ => project.FindTrack(id)?.Name ?? "track " + id.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Text with its numbers formatted the culture-invariant way.</summary>
    private static string Inv(FormattableString text) => FormattableString.Invariant(text);

    /// <summary>Whether a track filter leaves no track out: no filter, or one naming every track.</summary>
    private bool CoversAllTracks(IEnumerable<ulong>? filter)
    {
        if (filter is null) return true;
        var named = filter.ToHashSet();
        return Project.Tracks.All(t => named.Contains(t.Id));
    }

    /// <summary>How many rack levels a rack spans: 1 for a rack without nested racks, one more per level below it.</summary>
    private int RackHeight(ulong trackId, DeviceRackModel rack)
    {
        var racks = RacksOf(trackId);
        int Height(DeviceRackModel r, int guard) =>
            guard > 64 ? 1 : 1 + racks.Where(c => c.ParentRackId == r.Id).Select(c => Height(c, guard + 1)).DefaultIfEmpty(0).Max();
        return Height(rack, 0);
    }

    /// <summary>A marker someone placed, as against a section the arrangement tools made.</summary>
    private static bool IsNotAuto(ArrangementMarker marker) => !marker.IsSection;

    /// <summary>
    /// A knob name cut to fit <see cref="DeviceRackModel.MacroNameLength"/> with the suffix kept
    /// whole at its end (an ellipsis marks the cut).
    /// </summary>
    private static string Clip(string name, string suffix)
    {
        int room = DeviceRackModel.MacroNameLength - suffix.Length;
        if (name.Length + suffix.Length <= DeviceRackModel.MacroNameLength) return name + suffix;
        return (room > 1 ? name[..(room - 1)].TrimEnd() + "…" : "") + suffix;
    }

    /// <summary>
    /// Note ids taken in a block from a clip's next note id: the block's first id, and the clip's
    /// next id once the block is used. Ids stay within <see cref="int"/>, as notes hold them.
    /// </summary>
    private static class NoteIdReservation
    {
        /// <summary>Reserves <paramref name="count"/> ids from <paramref name="nextNoteId"/>; the first of them.</summary>
        public static ulong Reserve(int nextNoteId, int count)
        {
            if (nextNoteId < 1 || count < 0 || (long)nextNoteId + count > int.MaxValue)
                throw new ArgumentException("The clip has no note ids left.");
            return (ulong)nextNoteId;
        }

        /// <summary>The first id of a reserved block.</summary>
        public static ulong First(ulong reserved) => reserved;

        /// <summary>The clip's next note id after a block ending before <paramref name="next"/>.</summary>
        public static int New(ulong next) => checked((int)next);
    }
}
