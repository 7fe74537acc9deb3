namespace AlsaFen.Core;

/// <summary>A project's arrangement shape: which section KINDS each layer role sounds in.</summary>
/// <remarks>Plays is consulted per KIND: kinds absent from Plays fall back to AutoArranger.Plays at Base, so presets stay
/// short — Id, Name, Base, Plays overrides — and a user preset only overrides the kinds it means.</remarks>
public sealed record ArrangePreset(string Id, string Name, ArrangeGenre Base,
    IReadOnlyDictionary<SectionKind, IReadOnlySet<TrackRole>> Plays)
{
    public bool PlaysRole(SectionKind kind, TrackRole role)
    {
        // Normalised before lookup, so a preset must list Synth, never None, for such tracks.
        if (role == TrackRole.None)
        {
            role = TrackRole.Synth; // an undeclared role counts as Synth
        }
        // A kind present with an empty set means the role plays nowhere there; only an absent kind
        // falls back to the genre.
        return Plays.TryGetValue(kind, out var roles) ? roles.Contains(role) : AutoArranger.Plays(kind, role, Base);
    }

    /// <summary>A plan's arrangement as a user preset: per role per kind, the role plays there when any of its layers plays in
    /// any plan section of that kind. Where the plan has no layer of the role or no section of the kind, the genre's default
    /// from AutoArranger.Plays decides.</summary>
    public static ArrangePreset FromPlan(string name, AutoArrangePlan plan)
    {
        var plays = new Dictionary<SectionKind, IReadOnlySet<TrackRole>>();
        foreach (SectionKind kind in Enum.GetValues<SectionKind>())
        {
            var roles = new HashSet<TrackRole>();
            // Positions of this kind's sections in plan.Sections, used to index each layer's
            // Plays.
            var indexes = plan.Sections.Select((s, i) => (s, i)).Where(x => x.s.Kind == kind).Select(x => x.i).ToList();
            foreach (TrackRole role in Enum.GetValues<TrackRole>())
            {
                if (role == TrackRole.None)
                {
                    continue; // an undeclared role counts as Synth
                }
                var layers = plan.Layers.Where(l => (l.Role == TrackRole.None ? TrackRole.Synth : l.Role) == role).ToList();
                // Every kind gets an entry, even with no sections in the plan, so the resulting
                // preset never falls back to Base at lookup.
                if (layers.Count > 0 && indexes.Count > 0 ? layers.Any(l => indexes.Any(i => l.Plays[i])) : AutoArranger.Plays(kind, role, plan.Genre))
                {
                    roles.Add(role);
                }
            }
            plays[kind] = roles;
        }
        // Name is not validated here; run Validated before keeping it.
        return new ArrangePreset(ArrangePresets.UserPrefix + name.Trim(), name.Trim(), plan.Genre, plays);
    }
}
