using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// A treatment on a return that is not fully wet passes a copy of the unprocessed sound of every track sending into it. That copy is in phase with those tracks, so it reads as them getting louder rather than as the effect.
/// The fix is to set the treatment's mix to fully wet, so the return holds the effect alone.
/// </summary>
public static class AutoMixReturns
    {
    /// <summary>
    /// The mix at and above which a treatment counts as fully wet.
    /// </summary>
    public const double FullyWet = 0.99;

    // Every number here is interpolated into a sentence the listener reads beside a mixer.

    private static string T(FormattableString s)
        {
        // Formatting with the invariant culture keeps decimal points and digits the same whatever
        // culture the listener's machine runs in.
        return s.ToString(CultureInfo.InvariantCulture);
        }

    /// <summary>
    /// The returns of a project which are neither muted nor disabled and are fed by at least one heard track: one finding per treatment on such a return (not bypassed, not a space room) whose mix is below <see cref="FullyWet" />, naming the tracks feeding it and the treatment by name.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Find(Project project, IReadOnlyCollection<ulong> heard, Func<ulong, ulong, double?> mixOf)
        {
        foreach (TrackModel ret in project.Tracks.Where(t => t.IsReturn && !t.Mute && !t.Disabled))
            {
            // A send at or below -70 dB counts as no send at all, so a track barely feeding the
            // return is not named as a source of its dry sound.
            List<TrackModel> senders = project.Tracks.Where(t => heard.Contains(t.Id) && t.Sends.TryGetValue(ret.Id, out double send) && send > -70)
                .ToList();
            if (senders.Count == 0)
                continue; // a return fed by nothing has no dry sound to speak of

            foreach (DeviceModel d in ret.Devices.Where(d => !d.Bypass && d.Type != "spaceroom"))
                {
                double? mix = mixOf(ret.Id, d.Id);
                // A treatment whose mix cannot be read is skipped rather than assumed dry; only a
                // known mix below 0.99 is reported.
                if (mix is not double m || m >= FullyWet)
                    continue;

                // The id joins return and device, so the same treatment on the same return yields
                // the same id from one check to the next.
                string id = $"wet:{ret.Id}:{d.Id}";
                AutoMixFindingKind c = AutoMixFindingKind.Return;
                double s = 0.35;
                string sentence = T($"{ret.Name} passes dry sound: {d.Name} is {m * 100:0} % wet");
                // Only the first three senders are named; with more, "and others" stands for the
                // rest so the sentence stays short.
                string why = T($"A return adds the effect only. Its dry part is a copy of {string.Join(", ", senders.Take(3).Select(t => t.Name))}{(senders.Count > 3 ? " and others" : "")} in phase with them: it reads as them getting louder, and their share of the return as smaller than it is.");
                List<ulong> subjects = new ();
                subjects.AddRange(senders.Select(t => t.Id));
                yield return new AutoMixFinding(id, c, s, sentence, why, subjects,
                    new[]
                        {
                        new AutoMixFix("wet", T($"Set {d.Name} on {ret.Name} to 100 % wet"), "The return then holds the effect alone; its level is the send's and the return fader's to set.",
                            new[]
                                {
                                new AutoMixSetDeviceParam(ret.Id, d.Id, "mix", 1)
                                })
                        });
                }
            }
        }
    }
