/*
 * Maps each capture-related command name to a handler that takes the session and the parsed
 * arguments and returns a JSON result, or null when there is nothing to report. The MIDI commands
 * write, read, poll, analyse, clear and turn the held MIDI capture into clips, while the master
 * commands drive the session's MasterRecorder. Every master command except save and insert returns
 * MasterStatus after acting, so the caller always sees the recorder state that follows its
 * request. Only the save and insert handlers await session work; the rest finish at once and wrap
 * their result with Task.FromResult.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>The command surface — a standalone DAW.  Capture commands.</summary>
public static partial class DawCommands
{
    /// <summary>
    /// Builds a fresh dictionary on each call; the keys are the command names and each lambda is
    /// the whole handler for that command.
    /// </summary>
    static Dictionary<string, Func<DawSession, CommandArgs, Task<JsonNode?>>> CaptureDescriptors() => new()
    {
        ["capture.messages"] = (s, a) =>
        {
            // A missing "messages" value and a value that is not an array both throw here, before
            // the clip is touched.
            JsonArray messages = a.Json("messages") as JsonArray ?? throw new ArgumentException("messages must be an array.");
            // Each array element is turned into a clip message by ReadMidiClipMessage and handed
            // to SetClipMidiMessages together with the track and clip ids.
            s.SetClipMidiMessages(a.Id("trackId"), a.Id("clipId"), messages.Select(ReadMidiClipMessage));
            return Task.FromResult<JsonNode?>(null);
        },
        ["capture.messageList"] = (s, a) => Task.FromResult<JsonNode?>(new JsonArray(s.MidiClipForMessages(a.Id("trackId"), a.Id("clipId")).Messages.Select(m => new JsonObject
        {
            ["beat"] = m.Beat,
            ["status"] = m.Status,
            ["data1"] = m.Data1,
            ["data2"] = m.Data2,
        }).ToArray())),
        ["midi.captureInfo"] = (s, a) =>
        {
            // Polls first, so the ready flag and the two counts below are read after any newly
            // collected input has been taken in.
            s.PollCapturedMidi();
            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["ready"] = s.HasCapturedMidi,
                ["messages"] = s.CapturedMidiMessageCount,
                ["notes"] = s.CapturedMidiNoteCount,
                ["bars"] = 32
            });
        },
        // Analyse the held capture: how many notes it parses to and what tempo it would detect.
        ["midi.captureAnalysis"] = (s, a) =>
        {
            (int notes, double? tempo, double confidence, bool canApply) = s.AnalyzeCapturedMidi(a.Has("trackId") ? a.Id("trackId") : null);
            // detectedTempo is a nullable double, so when no tempo is detected the field is
            // written as JSON null rather than omitted.
            return Task.FromResult<JsonNode?>(new JsonObject { ["notes"] = notes, ["detectedTempo"] = tempo, ["tempoConfidence"] = confidence, ["canApplyTempo"] = canApply });
        },
        ["midi.clearCapture"] = (s, a) =>
        {
            // Returns null, so the caller gets no payload on success.
            s.ClearCapturedMidi();
            return Task.FromResult<JsonNode?>(null);
        },
        ["midi.capture"] = (s, a) =>
        {
            // An absent trackId or sceneId is passed as null instead of throwing; session,
            // lastPhrase and detectTempo each default to false when not given.
            MidiCaptureResult result = s.CaptureMidi(a.Has("trackId") ? a.Id("trackId") : null, a.Boolean("session", false),
                a.Has("sceneId") ? a.Id("sceneId") : null, lastPhrase: a.Boolean("lastPhrase", false), detectTempo: a.Boolean("detectTempo", false));
            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["clips"] = new JsonArray(result.Clips.Select(c => new JsonObject { ["trackId"] = c.TrackId, ["clipId"] = c.ClipId }).ToArray()),
                ["sceneId"] = result.SceneId,
                ["start"] = result.Start,
                ["length"] = result.Length,
                ["detectedTempo"] = result.DetectedTempo,
                ["tempoConfidence"] = result.TempoConfidence,
                ["tempoApplied"] = result.TempoApplied,
            });
        },

        ["master.captureStatus"] = (s, a) => Task.FromResult<JsonNode?>(MasterStatus(s)),
        ["master.captureStart"] = (s, a) =>
        {
            // Starts the recorder with a length of 120 seconds unless "seconds" is supplied.
            s.MasterRecorder.Start(a.Integer("seconds", 120));
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureStop"] = (s, a) =>
        {
            s.MasterRecorder.Stop();
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureClear"] = (s, a) =>
        {
            s.MasterRecorder.Clear();
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureFreeze"] = (s, a) =>
        {
            s.MasterRecorder.Freeze();
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureFollow"] = (s, a) =>
        {
            s.MasterRecorder.Follow();
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureSweep"] = (s, a) =>
        {
            // Polls the master capture before building the status, so the reported duration and
            // discontinuity count include what the poll collected.
            s.PollMasterCapture();
            return Task.FromResult<JsonNode?>(MasterStatus(s));
        },
        ["master.captureSave"] = async (s, a) => new JsonObject { ["path"] = await s.SaveMasterCaptureAsync(a.Number("from"), a.Number("to"), a.String("folder")) },
        // Bring a master selection into the project as an audio clip.
        ["master.captureInsert"] = async (s, a) =>
        {
            (ulong trackId, ulong clipId) = await s.InsertMasterCaptureAsync(a.Number("from"), a.Number("to"), a.Number("start"), a.Has("trackId") ? a.Id("trackId") : null);
            // Returns the track and clip that the session reports for the inserted audio; trackId
            // may be absent, in which case null is passed.
            return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        },
    };

    /// <summary>The master recorder's state.</summary>
    static JsonObject MasterStatus(DawSession s) => new()
    {
        ["running"] = s.MasterRecorder.Running,
        ["seconds"] = s.MasterRecorder.Duration,
        ["sampleRate"] = s.MasterRecorder.SampleRate,
        ["frozen"] = s.MasterRecorder.Frozen != null,
        ["discontinuities"] = s.MasterRecorder.Discontinuities,
    };
}
