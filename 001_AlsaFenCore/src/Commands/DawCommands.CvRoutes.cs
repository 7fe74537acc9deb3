using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>One query that says, for every interface channel, what it carries and what
    /// reads it: the outputs the project's devices write, the inputs they read, and the
    /// voltage there now.</summary>
    private static void RegisterCvRoutes(CommandRegistry r, DawSession s)
    {
        // Lists only channels that some device writes or reads; an unused channel is left out even
        // when it has a voltage.
        r.Register(new("cv.routes", "CV Routes",
                "Every interface output the project's devices write (CV, gates, clocks, external "
                + "sends) and every input they read, with the devices and the voltage there now. "
                + "shared: two or more devices add up on one output; overMix: outputs 1–2 also carry "
                + "the master mix.",
            Array.Empty<CommandParameter>(),
            "{ outputs: [{ channel, volts, shared, overMix, uses: [{ trackId, track, deviceId, device, role }] }], inputs: [...] }"),
            _ =>
            {
                var model = s.Project;
                var volts = s.Engine.CvVoltages;
                // A channel with no voltage entry or an empty array reports 0 V; only the first
                // sample counts.
                float At(Dictionary<uint, float[]> map, int n)
                    => map.TryGetValue((uint)n, out float[]? v) && v.Length > 0 ? v[0] : 0f;

                var outputUses = new Dictionary<int, List<JsonObject>>();
                var inputUses = new Dictionary<int, List<JsonObject>>();
                JsonObject Device(TrackModel? t, DeviceModel d, string role) => new()
                {
                    ["trackId"] = t?.Id, ["track"] = t?.Name, ["deviceId"] = d.Id, ["device"] = d.Name, ["role"] = role,
                };
                void Add(Dictionary<int, List<JsonObject>> into, uint channel, JsonObject use)
                {
                    // checked makes a channel above int.MaxValue throw instead of wrapping to a
                    // negative index.
                    int n = checked((int)channel);
                    // Channels at or above InterfaceChannels are dropped without a sound, so a
                    // saved out-of-range setting never shows up.
                    if (n < CvChannelRoutes.InterfaceChannels) (into.TryGetValue(n, out var l) ? l : into[n] = []).Add(use);
                }

                void ScanOut(TrackModel t, DeviceModel d, string key, string role)
                {                    if (CvChannelRoutes.TryReadChannel(d, key, out uint c)) Add(outputUses, c, Device(t, d, role));
                }
                void ScanVal(TrackModel t, DeviceModel d, string key, string role)
                {                    if (CvChannelRoutes.TryReadChannel(d, key, out uint c)) Add(inputUses, c, Device(t, d, role));
                }

                foreach (var track in model.Tracks)
                {
                    // MidiOutputChannel 0 means no external output; the gate table lookup uses the
                    // zero-based channel.
                    if (track.MidiOutputChannel != 0)
                        if (AlsaFen.Engine.ExternalGateChannels.TryGetValue(track.MidiOutputChannel - 1, out uint ext))
                            Add(outputUses, ext, new JsonObject { ["trackId"] = track.Id, ["track"] = track.Name, ["role"] = "External MIDI out" });
                    foreach (var d in track.CvDevices) ScanOut(track, d, "pitchOutput", "Pitch Out");
                    foreach (var d in track.GateDevices) ScanOut(track, d, "gateOutput", "Gate Out");
                    foreach (var d in track.ClockDevices) ScanOut(track, d, "clockOutput", "Clock Out");
                    foreach (var d in track.EuclideanDevices) ScanOut(track, d, "gateOutput", "Gate Out");
                    foreach (var d in track.RandomCvDevices) ScanOut(track, d, "cvOutput", "Value Out");
                    // Random CV devices show up twice: they write on cvOutput and read on
                    // triggerInput.
                    foreach (var d in track.RandomCvDevices) ScanVal(track, d, "triggerInput", "Advance") ;
                    foreach (var d in track.RandomClockDevices) ScanOut(track, d, "clockOutput", "Clock Out");
                }
                var audio = model.AudioDevice;
                // The audio device belongs to no track, so trackId and track come out as JSON
                // null.
                ScanOut(null!, audio, "cvHoldOutput", "Hold Out");
                // Each harvest reads the same audio device key, so every entry adds the same
                // channel once more and marks it shared.
                foreach (var h in audio.CvGateHarvests) ScanVal(null!, audio, "sourceInput", "Gate Harvest");
                foreach (var h in audio.CvClockHarvests) ScanVal(null!, audio, "sourceInput", "Clock Harvest");
                foreach (var h in audio.CvPitchHarvests)
                {
                    ScanVal(null!, audio, "sourceInput", "Pitch Harvest input");
                    // The harvest value is a channel number; NaN and infinities are skipped
                    // because casting them to uint gives nothing meaningful.
                    if (double.IsFinite(h.Value)) Add(inputUses, (uint)h.Value, new JsonObject { ["role"] = "Pitch Harvest target", ["deviceId"] = (ulong)h.Key });
                }
                foreach (var t in model.Tracks)
                    foreach (var d in t.CvDevices)
                        ScanVal(t, d, "audioInput", "Audio In");
                foreach (var t in model.Tracks)
                    foreach (var d in t.CvConverterDevices) ScanOut(t, d, "cvOutput", "CV Out");
                foreach (var t in model.Tracks)
                    foreach (var d in t.CvConverterDevices) ScanVal(t, d, "cvInput", "CV In");
                foreach (var t in model.Tracks)
                    foreach (var d in t.CvModulatorDevices) ScanOut(t, d, "cvOutput", "CV Out");
                foreach (var t in model.Tracks)
                    foreach (var d in t.CvModulatorDevices) ScanVal(t, d, "cvInput", "Trigger In");
                // This s shadows the session inside the loop; here it is a sidechain input model.
                foreach (var s in model.SidechainInputs)
                    if (SidechainInputDeviceModel.TryReadChannel(s, out uint c)) Add(inputUses, c, new JsonObject { ["role"] = "Sidechain Input" });

                JsonObject Ch(uint channel, List<JsonObject>? uses, bool overMix) => new()
                {
                    ["channel"] = channel,
                    ["volts"] = Math.Round(At(volts, checked((int)channel)), 3),
                    ["shared"] = uses is { Count: > 1 },
                    ["overMix"] = overMix,
                    ["uses"] = new JsonArray((uses ?? []).Select(u => (JsonNode)u).ToArray()),
                };

                return new JsonObject
                {
                    ["outputs"] = new JsonArray(outputUses.Keys.Order()
                        .Select(ch => (JsonNode)Ch((uint)ch, outputUses.TryGetValue(ch, out var u) ? u : null, ch < 2)).ToArray()),
                    ["inputs"] = new JsonArray(inputUses.Keys.Order()
                        .Select(ch => (JsonNode)Ch((uint)ch, inputUses.TryGetValue(ch, out var u) ? u : null, false)).ToArray()),
                };
            });
    }
}
