namespace AlsaFen.Core.AutoMix;

public static class AutoMixTemplates
{
    // Where each kind belongs in the space around the listener. Balance is how loud it sits; depth is how
    // far back it goes, the one thing a level fader cannot do. Anything called "pad" degrades the same way:
    // under the others, not on top of them, because nothing else occupies that part of the frequency range.
    // The same layout for every style, because no style owns a place a sound can go. kits.md has the table.
    private static readonly IReadOnlyDictionary<AutoMixRole, (double Balance, double Depth, double Back, double Size)> Places = new Dictionary<AutoMixRole, (double, double, double, double)>
    {
        [AutoMixRole.Kick] = (0, 0, 0.0, 0.2),
        [AutoMixRole.Bass] = (0, 0, -0.2, 0.4),          // centred: a panned low end cancels itself when mono
        [AutoMixRole.Snare] = (0, 8, 0.2, 0.8),
        [AutoMixRole.Drums] = (0, 12, 0.0, 1.0),
        [AutoMixRole.Hats] = (12, 22, 0.6, 0.8),
        [AutoMixRole.Percussion] = (-22, 40, 0.3, 0.8),

        [AutoMixRole.Vocal] = (0, 10, 0.3, 0.8),
        [AutoMixRole.Lead] = (0, 20, 0.4, 1.0),

        [AutoMixRole.Music] = (-28, 40, 0.3, 1.2),
        [AutoMixRole.Pad] = (0, 30, 0.8, 1.8),
        [AutoMixRole.Atmos] = (0, 45, 1.2, 2.0),
        [AutoMixRole.FX] = (35, 55, 1.2, 1.4),

        [AutoMixRole.Other] = (15, 35, 0.0, 1.0),
    };

    // Often the most widely spaced of the lot. Vocals sit in the middle of the field, and a crowd of back
    // things parked in the middle of the room covers exactly the band the vocal has to be heard in.
    private static readonly AutoMixRole[] Back = [AutoMixRole.Pad, AutoMixRole.Atmos, AutoMixRole.FX];

    /// <summary>
    /// Find and From depend on this id being present in All. Renaming the psytrance template
    /// without updating it breaks the fallback in From.
    /// </summary>
    public const string DefaultId = "psytrance";
    /// <summary>
    /// UserPrefix is separate from the built-in ids, so user ids that carry it are kept apart from
    /// the built-in templates.
    /// </summary>
    public const string UserPrefix = "user-";

    public static readonly IReadOnlyList<AutoMixTemplate> All = new[]
    {
        Template("psytrance", "Psytrance", -16, 6,
            AutoMixStyle.Psytrance, [AutoMixRole.Kick, AutoMixRole.Bass, AutoMixRole.Lead, AutoMixRole.Vocal],
            (AutoMixRole.Kick, 0), (AutoMixRole.Bass, -2), (AutoMixRole.Snare, -7), (AutoMixRole.Hats, -12),
            (AutoMixRole.Percussion, -12), (AutoMixRole.Drums, -4), (AutoMixRole.Lead, -6), (AutoMixRole.Vocal, -6),
            (AutoMixRole.Music, -8), (AutoMixRole.Pad, -12), (AutoMixRole.Atmos, -16), (AutoMixRole.FX, -12),
            (AutoMixRole.Other, -10)),
        Template("techno", "Techno", -16, 3,
            AutoMixStyle.Common, [AutoMixRole.Kick, AutoMixRole.Bass],
            (AutoMixRole.Kick, 0), (AutoMixRole.Bass, -5), (AutoMixRole.Snare, -7), (AutoMixRole.Hats, -10),
            (AutoMixRole.Percussion, -10), (AutoMixRole.Drums, -3), (AutoMixRole.Lead, -8), (AutoMixRole.Vocal, -8),
            (AutoMixRole.Music, -9), (AutoMixRole.Pad, -12), (AutoMixRole.Atmos, -15), (AutoMixRole.FX, -11),
            (AutoMixRole.Other, -10)),
        Template("house", "House", -16, 3,
            AutoMixStyle.Common, [AutoMixRole.Kick, AutoMixRole.Bass, AutoMixRole.Vocal],
            (AutoMixRole.Kick, 0), (AutoMixRole.Bass, -3), (AutoMixRole.Snare, -5), (AutoMixRole.Hats, -10),
            (AutoMixRole.Percussion, -9), (AutoMixRole.Drums, -3), (AutoMixRole.Lead, -6), (AutoMixRole.Vocal, -3),
            (AutoMixRole.Music, -6), (AutoMixRole.Pad, -10), (AutoMixRole.Atmos, -15), (AutoMixRole.FX, -11),
            (AutoMixRole.Other, -8)),
        Template("pop", "Pop", -18, 3,
            AutoMixStyle.Common, [AutoMixRole.Vocal, AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Bass],
            (AutoMixRole.Vocal, 0), (AutoMixRole.Kick, -4), (AutoMixRole.Bass, -5), (AutoMixRole.Snare, -4),
            (AutoMixRole.Hats, -12), (AutoMixRole.Percussion, -12), (AutoMixRole.Drums, -3), (AutoMixRole.Lead, -6),
            (AutoMixRole.Music, -6), (AutoMixRole.Pad, -10), (AutoMixRole.Atmos, -16), (AutoMixRole.FX, -12),
            (AutoMixRole.Other, -8)),
    };

    private static AutoMixTemplate Template(string id, string name, double mixLufs, double headroomDb,
        AutoMixStyle style, AutoMixRole[] front, params (AutoMixRole Role, double Level)[] levels) =>
        new(id, name, mixLufs, headroomDb, levels.ToDictionary(l => l.Role, l =>
        {
            // Every role passed in must have an entry in Places, or this indexer throws while the
            // static list is being built.
            var place = Places[l.Role];
            // Front wins over Back: a role listed in both would be placed in front. Anything in
            // neither list sits in the middle plane.
            var plane = front.Contains(l.Role) ? AutoMixPlane.Near : Back.Contains(l.Role) ? AutoMixPlane.Far : AutoMixPlane.Middle;
            return new AutoMixRoleTarget(l.Level, place.Balance, place.Depth, AutoMixStage.Rules[plane].Distance, place.Back,
                // A ratio of the room that settles anywhere: what reverb lives in is not just where the sound is.
                style.Width.GetValueOrDefault(l.Role, place.Size), plane);
        }), style);

    public static AutoMixTemplate? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    public static AutoMixTemplate From(AutoMixUserTemplate own)
    {
        // An unknown or removed base falls back to the default genre, so a saved template still
        // loads. This relies on DefaultId always naming an entry in All.
        var template = Find(own.Base) ?? Find(DefaultId)!;
        var roles = template.Roles.ToDictionary(r => r.Key, r =>
            own.Levels.TryGetValue(AutoMixRoles.Id(r.Key), out var level) ? r.Value with { Level = level } : r.Value);
        return template with
        {
            Id = own.Id,
            Name = own.Name,
            MixLufs = own.MixLufs != 0 ? own.MixLufs : template.MixLufs,
            HeadroomDb = own.HeadroomDb != 0 ? own.HeadroomDb : template.HeadroomDb,
            Roles = roles,
        };
    }

    // Taken from a mix that is already finished, so the deck knows what someone who listened to it and liked
    // it is actually chasing. Only the levels of what it found are kept, as offsets from the built-in genre it
    // was checked against: a lead on -21 in a mix is only a problem relative to how loud leads are normally
    // pushed, and the configured range has to pick up wherever the template is moved to.
    public static AutoMixUserTemplate Capture(string id, string name, AutoMixTemplate genre, string baseId,
        IReadOnlyList<AutoMixRoleLevel> heard, AutoMixMixStats mix)
    {
        // Roles whose level is not a finite number are dropped before anything is averaged. A role
        // heard twice throws here, since ToDictionary rejects a duplicate key.
        var known = heard.Where(l => double.IsFinite(l.Level)).ToDictionary(l => l.Role, l => l.Level);
        if (known.Count == 0) throw new InvalidOperationException("Nothing heard to take a balance from: analyze a mix first.");

        // What it found for roles the mix did not contain is assumed to sit at the genre's own balance.
        var offset = known.Average(k => k.Value - genre.Roles[k.Key].Level);
        var levels = AutoMixRoles.All.ToDictionary(r => r, r =>
            known.TryGetValue(r, out var level) ? level : genre.Roles[r].Level + offset);
        // Levels are stored relative to the loudest role heard, so that role always lands on 0 and
        // every other level is 0 or below. A kick at -3 and a bass at -7 become 0 and -4.
        var top = known.Values.Max();
        return new AutoMixUserTemplate
        {
            Id = id,
            Name = name,
            Base = baseId,
            MixLufs = Math.Round(double.IsFinite(mix.Lufs) ? mix.Lufs : genre.MixLufs, 1),
            HeadroomDb = Math.Round(Math.Clamp(double.IsFinite(mix.TruePeakDb) ? -mix.TruePeakDb : genre.HeadroomDb, 1, 12), 1),
            Levels = levels.ToDictionary(l => AutoMixRoles.Id(l.Key), l => Math.Round(l.Value - top, 1)),
        };
    }
}

// A person's own balance, on disk beside the built-in templates. It holds levels and the loudness of the
// mix, not positions: where a kind sits is what a kind is, and editing that would only drag it out of line
// with the walls it is meant to get against. Anything missing falls back to the genre it is based on, so an
// old file keeps working as the model grows.
public sealed record AutoMixUserTemplate
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Base { get; init; } = AutoMixTemplates.DefaultId;
    /// <summary>
    /// Left at 0 when a file omits it. From then falls back to the genre's loudness, as it does
    /// for a headroom of 0.
    /// </summary>
    public double MixLufs { get; init; }
    public double HeadroomDb { get; init; }
    public Dictionary<string, double> Levels { get; init; } = [];
}
