/*
 * Turns a track's Live automation envelopes into engine automation lanes, and turns tempo envelope
 * events into the engine's tempo map. ReadMixerAutomation matches each envelope's pointee id
 * against several targets in a fixed order: the mixer's volume, pan and tempo targets, then the
 * send targets collected by ReadTrack, then the device targets built by ReadChain. It reads the
 * envelope values through Events. Tempo events are not stored as a lane; they go back through an
 * out parameter, and Run passes them to TempoMapOf.
 */
namespace AlsaFen.Core.Interchange;

using System.Collections.Immutable;
using System.Xml.Linq;
using AlsaFen.Core.Model;

public static partial class AbletonSetReader
{
    private sealed partial class Reader
    {
        /// <summary>
        /// Returns an empty list when the track has no envelopes or no mixer. Otherwise each
        /// envelope with a pointee and at least one event becomes at most one lane. The first
        /// target that matches decides the lane, checked in order: volume, pan, tempo, send,
        /// device.
        /// </summary>
        private ImmutableList<AutomationLane> ReadMixerAutomation(
            XElement? track,
            XElement? mixer,
            List<(string? Pointee, ulong Index)> sends,
            DeviceTargets devices,
            out List<(double Beat, double Bpm)> tempo)
        {
            // The out value is set before the early return, so callers always get a list; an empty
            // list is the constant tempo in TempoMapOf.
            tempo = [];
            ImmutableList<AutomationLane>.Builder lanes = ImmutableList.CreateBuilder<AutomationLane>();
            List<XElement> all =
                track?.Element("AutomationEnvelopes")?.Element("Envelopes")?.Elements("AutomationEnvelope").ToList() ??
                [];
            if (all.Count == 0 || mixer is null)
            {
                return lanes.ToImmutable();
            }

            // A target that is missing gives null; envelopes without a pointee are skipped below,
            // so a null id never matches.
            string? volumeId = MixerTarget("Volume");
            string? panId = MixerTarget("Pan");
            string? tempoId = MixerTarget("Tempo");

            string? MixerTarget(string path) =>
                mixer.Element(path)?.Element("AutomationTarget")?.Attribute("Id")?.Value;

            foreach (XElement envelope in all)
            {
                string? pointee = Str(envelope, "EnvelopeTarget/PointeeId");
                List<(double Time, double Value)> events = Events(envelope);
                if (pointee is null || events.Count == 0)
                {
                    continue;
                }

                if (pointee == volumeId)
                {
                    // Live stores linear gain; GainDb turns it into dB, so 0.5 becomes about -6.02
                    // dB and 0 becomes -70.
                    lanes.Add(
                        new AutomationLane(
                            AutomationTarget.Volume,
                            [.. events.Select(p => new AutomationPoint(p.Time, GainDb(p.Value), 0))]));
                }
                else if (pointee == panId)
                {
                    // Pan values outside -1…1 are clamped to that range.
                    lanes.Add(
                        new AutomationLane(
                            AutomationTarget.Pan,
                            [.. events.Select(p => new AutomationPoint(p.Time, Math.Clamp(p.Value, -1, 1), 0))]));
                }
                else if (pointee == tempoId)
                {
                    // If the file holds more than one tempo envelope, only the last one seen is
                    // kept.
                    tempo = events; // beats/bpm, made into a tempo map by the caller
                }
                else if (sends.FirstOrDefault(s => s.Pointee == pointee) is { Pointee: not null } send)
                {
                    // The default tuple that FirstOrDefault returns when nothing matches has a
                    // null Pointee, and the pattern above rejects it. Send levels are capped at 0
                    // dB: linear 2.0 is about +6.02 dB, which becomes 0.
                    lanes.Add(
                        new AutomationLane(
                            AutomationTarget.Send(send.Index),
                            [
                                .. events.Select(
                                    p => new AutomationPoint(p.Time, Math.Min(GainDb(p.Value), 0), 0)),
                            ]));
                }
                else if (devices.TryGetValue(pointee, out (AutomationTarget Target, Func<double, double> FromLive) t))
                {
                    // Each mapped device parameter brings its own conversion from Live's stored
                    // value to the engine's value.
                    lanes.Add(
                        new AutomationLane(t.Target, [.. events.Select(p => new AutomationPoint(p.Time, t.FromLive(p.Value), 0))]));
                }
                else if (!IsMixerOnOff(mixer, pointee))
                {
                    // The speaker and crossfade envelopes are dropped without a warning. Run
                    // removes duplicate warnings, so several unmapped envelopes on one track give
                    // one line.
                    _warnings.Add(
                        $"{Str(track, "Name/EffectiveName") ?? "Main"}: automation of a parameter that was not carried over (plug-in or unmapped device) is left out.");
                }
            }

            return lanes.ToImmutable();
        }

        /// <summary>The Speaker/CrossFade envelopes — muting is the engine's Mute, not automation.</summary>
        private static bool IsMixerOnOff(XElement mixer, string pointee) =>
            mixer.Element("Speaker")?.Element("AutomationTarget")?.Attribute("Id")?.Value == pointee
            || mixer.Element("CrossFadeState")?.Element("AutomationTarget")?.Attribute("Id")?.Value == pointee;

        /// <summary>Value events (<c>FloatEvent</c>/<c>EnumEvent</c>/<c>BoolEvent</c>), time-sorted, t ≥ 0.</summary>
        private static List<(double Time, double Value)> Events(XElement envelope)
        {
            // Missing Automation or Events elements give an empty list, and the caller skips the
            // envelope.
            XElement? automation = envelope.Element("Automation");
            XElement? events = automation?.Element("Events");
            // Bool events read "true" as 1 and "false" as 0. Negative times clamp to 0. OrderBy is
            // stable, so events at the same time keep document order, and TempoMapOf relies on
            // that to read steps.
            return events?.Elements().Where(e => e.Name.LocalName is "FloatEvent" or "EnumEvent" or "BoolEvent")
                .Select<XElement, (double Time, double Value)>(e => (
                    Math.Max(0, Num(e, "", 0, "Time")),
                    e.Attribute("Value")?.Value == "true" ? 1.0 :
                    e.Attribute("Value")?.Value == "false" ? 0.0 : Num(e, "", 0))).OrderBy(e => e.Time)
                .ToList() ?? [];
        }

        /// <summary>Beats→BPM events as the engine's linear tempo map; empty = constant.</summary>
        private static TempoMapModel TempoMapOf(List<(double Beat, double Bpm)> events)
        {
            // Fewer than two events, or one tempo throughout, is the constant tempo.
            if (events.Count < 2 || events.All(e => Math.Abs(e.Bpm - events[0].Bpm) < 1e-9))
            {
                // TempoMapModel.Empty means no tempo map, and Run then uses the constant tempo.
                return TempoMapModel.Empty;
            }

            // A point followed by one at the same beat is a step; it moves just before that beat,
            // and any further point at the same beat replaces the one before it.
            var built = new List<TempoMapPoint>();
            // At most 4096 points are built; any events after that are ignored.
            for (int i = 0; i < events.Count && built.Count < 4096; i++)
            {
                // Each tempo is clamped to 20–999 BPM, the same range Run applies to the set
                // tempo.
                double bpm = Math.Clamp(events[i].Bpm, 20, 999);
                // Example: events at beat 8 at 120 BPM and beat 8 at 140 BPM. The 120 point is a
                // step that moves to just before beat 8, so the tempo reaches 120 there and then
                // jumps to the 140 point at beat 8.
                bool step = i + 1 < events.Count && events[i + 1].Beat - events[i].Beat < 1e-9;
                // This only applies when the previous point was added at this same beat, which
                // means it was a step.
                if (built.Count > 0 && Math.Abs(built[^1].Beat - events[i].Beat) < 1e-9)
                {
                    double tail = events[i].Beat - 1e-9;
                    // The step point moves back by 1e-9 beat only if it still stays after the
                    // point before it. Otherwise it is dropped. For example, two events at beat 0
                    // leave a single point with the later tempo.
                    if (built.Count > 1 && built[^2].Beat < tail)
                    {
                        built[^1] = built[^1] with { Beat = tail };
                    }
                    else
                    {
                        built.RemoveAt(built.Count - 1);
                    }
                }
                 // The id here is only provisional, because the removals above can leave gaps. The
                 // fixed values are passed to TempoMapPoint unchanged.
                 built.Add(
                    new TempoMapPoint(
                        (ulong)built.Count + 1,
                        events[i].Beat,
                        bpm,
                        step ? TempoShape.Step : TempoShape.Linear,
                        1.0 / 3,
                        null,
                        2.0 / 3,
                        null));
            }

            // Ids are renumbered 1…n in order, and the next free id is count + 1.
            return new TempoMapModel(true, [.. built.Select((p, i) => p with { Id = (ulong)i + 1 })],
                (ulong)built.Count + 1);
        }
    }
}
