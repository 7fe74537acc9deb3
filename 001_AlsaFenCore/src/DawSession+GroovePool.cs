/*
 * Keeps the project's Groove Pool: factory presets and grooves built from a clip's onsets enter
 * it, and clips can be edited against it, attached to it or detached from it. Each change is one
 * labelled Update or UpdateClip on the immutable project. Both ways of adding go through the
 * private AddGroove, which caps the pool at 64, takes the ID from Project.NextGrooveId and makes
 * the name unique. Removing a groove also clears the GrooveId of every MIDI clip that points at
 * it, in the same update.
 */
namespace AlsaFen.Core;

using System.Collections.Immutable;
using AlsaFen.Core.Model;

public sealed partial class DawSession
{
    /// <summary>
    /// Adds a factory preset (matched by name) to the Groove Pool.
    /// </summary>
    public ulong AddGroove(string factoryName)
    {
        // Find yields null for an unknown name, which becomes an ArgumentException here.
        var factory = FactoryGrooves.Find(factoryName)
            ?? throw new ArgumentException($"Unknown groove: {factoryName}");
        return AddGroove(factory);
    }

    private ulong AddGroove(GrooveModel groove)
    {
        // The cap is checked before any ID is taken, so a full pool leaves NextGrooveId untouched.
        if (Project.Grooves.Count >= 64)
        {
            throw new ArgumentException(
                $"The Groove Pool holds up to {64} grooves.");
        }

        var id = Project.NextGrooveId;
        var name = UniqueGrooveName(groove.Name);
        // The incoming groove's Id and Name are overwritten, which lets ExtractGroove pass 0 as a
        // placeholder ID; the counter advances in the same update, so the next add gets id + 1.
        Update(p => p with
        {
            Grooves = p.Grooves.Add(groove.Validated() with
            {
                Id = id,
                Name = name,
            }),
            NextGrooveId = id + 1,
        }, "Add Groove");
        return id;
    }

    /// <summary>A pool name unused by any existing groove.</summary>
    private string UniqueGrooveName(string name)
    {
        // The name is trimmed and compared case-insensitively; with "Swing" and "swing 2" already
        // pooled, " Swing " becomes "Swing 3".
        var trimmed = name.Trim();
        var result = trimmed;
        var n = 2;
        while (Project.Grooves.Any(g =>
            string.Equals(g.Name, result, StringComparison.OrdinalIgnoreCase)))
        {
            result = $"{trimmed} {n++}";
        }
        return result;
    }

    /// <summary>
    /// Extracts a groove template from a clip's rhythm. MIDI clips contribute
    /// their notes, audio clips their hitpoints.
    /// </summary>
    public ulong ExtractGroove(
        ulong trackId, ulong clipId, double baseBeats = 0.25,
        int steps = 16, string? name = null)
    {
        var clip = RequireEditableClip(trackId, clipId);
        IEnumerable<(double Beat, double Velocity)> onsets;
        switch (clip)
        {
            case MidiClipModel midi:
                // MIDI onsets are the audible notes' start beats with their 0..127 velocity.
                onsets = midi.AudibleNoteModels()
                    .Select(n => (n.StartBeats, (double)n.Note.Velocity));
                break;
            // Hitpoint beats are clip-relative, so adding clip.Start puts them on the same
            // timeline as MIDI onsets; 0 dB gives 1.0 and -20 dB gives 0.1.
            case AudioClipModel:
                // Loudness as a linear amplitude rather than decibels.
                onsets = Hitpoints(trackId, clipId)
                    .Select(h => (clip.Start + h.Beat,
                        Math.Pow(10, h.LevelDb / 20)));
                break;
            default:
                throw new ArgumentException("Choose a MIDI or audio clip.");
        }
        if (steps is < 1 or > 64)
        {
            throw new ArgumentException(
                $"A groove has 1..{64} steps.");
        }
        // A blank or missing name falls back to the clip's name plus " Groove"; the 0 ID is
        // replaced in AddGroove.
        var groove = GrooveModel.FromOnsets(
            0, string.IsNullOrWhiteSpace(name) ? $"{clip.Name} Groove" : name,
            baseBeats, steps, onsets);
        return AddGroove(groove);
    }

    /// <summary>
    /// Edits a pool groove in place; live clips follow on their next read.
    /// Other fields keep their current value when null.
    /// </summary>
    public void UpdateGroove(ulong id, string? name = null,
        double? baseBeats = null, double? quantize = null, double? timing = null,
        double? random = null, double? velocity = null)
    {
        var groove = Project.FindGroove(id) ?? throw new ArgumentException("Unknown groove.");
        // Validated runs on the merged record, so the given values are checked together with the
        // ones kept.
        var next = (groove with
        {
            Name = name ?? groove.Name,
            Base = baseBeats ?? groove.Base,
            Quantize = quantize ?? groove.Quantize,
            TimingAmount = timing ?? groove.TimingAmount,
            RandomAmount = random ?? groove.RandomAmount,
            VelocityAmount = velocity ?? groove.VelocityAmount,
        }).Validated();
        // Names are checked only when a rename is asked for, and the groove itself is skipped, so
        // a change of case alone is allowed; unlike AddGroove, a clash throws instead of getting a
        // suffix.
        if (name is not null && Project.Grooves.Any(g => g.Id != id
            && string.Equals(g.Name, next.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Another groove has this name.");
        }
        Update(p => p with
        {
            Grooves = p.Grooves.Replace(groove, next),
        }, "Edit Groove");
    }

    /// <summary>Removes a groove from the pool, detaching any clips using it.</summary>
    public void RemoveGroove(ulong id)
    {
        var groove = Project.FindGroove(id) ?? throw new ArgumentException("Unknown groove.");
        Update(p =>
        {
            var next = p with { Grooves = p.Grooves.Remove(groove) };
            // Detaching happens inside the same update, so one undo restores both the groove and
            // its clips' links.
            return MapMidiClips(next, c => c.GrooveId == id
                ? c with { GrooveId = null } : c);
        }, "Remove Groove");
    }

    /// <summary>The master groove amount, 0..130 %.</summary>
    public void SetGrooveAmount(double amount)
    {
        // The range is 0..1.3 as a fraction; NaN and infinities fail IsFinite, since comparisons
        // with NaN are always false.
        if (!double.IsFinite(amount) || amount is < 0.0 or > 1.3)
        {
            throw new ArgumentException("Global groove amount is 0..130 %.");
        }
        Update(p => p with { GrooveAmount = amount }, "Groove Amount");
    }

    /// <summary>Points a MIDI clip at a groove (null detaches its own).</summary>
    public void SetClipGroove(ulong trackId, ulong clipId, ulong? grooveId)
    {
        if (RequireEditableClip(trackId, clipId) is not MidiClipModel)
        {
            throw new ArgumentException("Grooves apply to MIDI clips.");
        }
        // A null grooveId skips the lookup and detaches.
        if (grooveId is { } gid && Project.FindGroove(gid) is null)
        {
            throw new ArgumentException("Unknown groove.");
        }
        UpdateClip(trackId, clipId,
            c => c is MidiClipModel m ? m with { GrooveId = grooveId } : c, "Set Clip Groove");
    }

    /// <summary>Bakes a clip's groove into its notes and detaches the groove.</summary>
    public void CommitClipGroove(ulong trackId, ulong clipId)
    {
        // Three cases share one message: a clip that isn't MIDI, one without a groove, and one
        // whose GrooveId matches no pooled groove.
        if (RequireEditableClip(trackId, clipId) is not MidiClipModel midi
            || midi.GrooveId is not { } grooveId
            || Project.FindGroove(grooveId) is not { } groove)
        {
            throw new ArgumentException("The clip has no groove to commit.");
        }
        if (midi.Pattern is not null)
        {
            throw new ArgumentException("Convert the pattern to MIDI before committing a groove.");
        }
        // The master amount is read once, outside the update.
        var amount = Project.GrooveAmount;
        UpdateClip(trackId, clipId,
            c => c is MidiClipModel m ? m with
            {
                GrooveId = null,
                Notes = [.. m.AudibleNoteModels(groove, amount)
                    .Select(n => n.Note with { Start = n.StartBeats - m.Start, Duration = n.Duration })],
            } : c, "Commit Groove");
    }

    /// <summary>
    /// Rebuilds every track's clip list, passing only MIDI clips to change and keeping other clips
    /// as they are.
    /// </summary>
    private static Project MapMidiClips(
        Project project, Func<MidiClipModel, MidiClipModel> change)
        => project with
        {
            Tracks = [.. project.Tracks.Select(t =>
                t with { Clips = [.. t.Clips.Select(c => c is MidiClipModel m ? change(m) : c)] })],
        };
}
