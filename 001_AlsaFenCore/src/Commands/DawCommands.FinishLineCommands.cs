/*
 * Registers the commands for external audio hardware and for the Finish Line readiness tracker,
 * and turns their results into JSON. Each command handler reads its arguments, calls one
 * DawSession method, and returns a JsonObject or null. The hardware commands measure device
 * latency, run or cancel an Auto Sampler take, and fill omitted sampling settings from one default
 * plan. The Finish Line commands read, mark and schedule readiness items and can copy an item into
 * a project note; FinishJson builds the status report by calling FinishItemJson once per item.
 * Days are read by ParseDay and written by Day, both in yyyy-MM-dd.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using Param = AlsaFen.Core.Commands.CommandParameter;
using ParamType = AlsaFen.Core.Commands.CommandParamType;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {

  /// <summary>One Explain band as JSON, its level clamped at <see cref="MeterFloorDb" />.</summary>
  internal static JsonObject ExplainBandJson(ExplainBandResult x) => new() {
    ["trackId"] = x.TrackId,
    ["track"] = x.TrackName,
    ["band"] = ExplainCards.BandId(AutoMixBands.Names[x.Band]),
    ["bandName"] = AutoMixBands.Names[x.Band],
    ["range"] = AutoMixBands.Ranges[x.Band],
    ["bandDb"] = Math.Round(Math.Max(x.BandDb, MeterFloorDb), 1),
    ["from"] = x.From,
    ["to"] = x.To,
    ["renders"] = x.Renders,
    ["renderSeconds"] = Math.Round(x.RenderSeconds, 2),
    ["culprits"] = new JsonArray(x.Culprits.Select(c => (JsonNode)new JsonObject {
      // Each culprit's text is built for this result's band, and its lowersDb is rounded to two
      // decimals while bandDb above is rounded to one.
      ["id"] = c.Id,
      ["name"] = c.Name,
      ["lowersDb"] = Math.Round(c.LowersDb, 2),
      ["significant"] = c.Significant,
      ["text"] = c.Text(x.Band),
    }).ToArray()),
    ["skipped"] = new JsonArray(x.Skipped.Select(k => (JsonNode)new JsonObject {
      // Skipped entries keep the order of the result's Skipped list and carry only their id, name
      // and reason.
      ["id"] = k.Id,
      ["name"] = k.Name,
      ["why"] = k.Why,
    }).ToArray()),
    ["notes"] = new JsonArray(x.Notes.Select(n => (JsonNode)n).ToArray()),
  };

  /// <summary>
  /// Registers the commands that drive outboard gear through the audio interface: the latency ping,
  /// the Auto Sampler and its cancel.
  /// </summary>
  private static void RegisterExternalIo(CommandRegistry r, DawSession s) {
    // This command is registered as async and is not allowed in scripts or as an async step in
    // action macros.
    r.RegisterAsync(new CommandInfo(
      Name: "device.pingLatency",
      Title: "Ping Hardware Latency",
      Description: "Measure the round trip of an External Instrument, External Audio Effect or CV " +
        "Instrument (a gate pulse to the voice) through the audio interface and store it as Hardware " +
        "Latency (one Undo). Audio must be running and the device's output/input channels selected.",
      Parameters: [TrackIdParam, DeviceIdParam],
      Result: "{ loopSamples, driverSamples, hardwareMs }",
      Undoable: false
    ) { AllowInScripts = false, AllowAsyncInActionMacros = false },
    async a => {
      // The returned record supplies the three sample and millisecond figures copied unchanged
      // into the result.
      var r2 = await s.PingExternalDeviceAsync(a.Id("trackId"), a.Id("deviceId"));
      return new JsonObject {
        ["loopSamples"] = r2.LoopSamples,
        ["driverSamples"] = r2.DriverSamples,
        ["hardwareMs"] = r2.HardwareMs,
      };
    });

    // The default plan supplies every omitted argument, in the same positional order used below:
    // lowNote 36, highNote 84, step 3, one velocity layer, 1.5 s held and 1.0 s of release, with
    // no name.
    var def = new AutoSamplePlan(36, 84, 3, 1, 1.5, 1.0, null);
    r.RegisterAsync(new CommandInfo(
      Name: "cv.autoSample",
      Title: "Auto Sample CV Instrument",
      Description: "Auto Sampler: the CV Instrument plays every Step semitones from lowNote to highNote " +
        "at 1-4 velocity layers on the modular, records what returns (latency-compensated: Ping first) " +
        "and builds a new MIDI track with an Instrument Rack of Samplers zoned between the notes (one " +
        "Undo). Audio must be running.",
      Parameters: [
        TrackIdParam, DeviceIdParam,
        new Param("lowNote", ParamType.Integer, "Lowest note (0-127).", required: false),
        new Param("highNote", ParamType.Integer, "Highest note (0-127).", required: false),
        new Param("step", ParamType.Integer, "Semitones between sampled notes (1-24).", required: false),
        new Param("layers", ParamType.Integer, "Velocity layers (1-4).", required: false),
        new Param("noteSeconds", ParamType.Number, "How long each note is held.", required: false),
        new Param("releaseSeconds", ParamType.Number, "Recorded after the note's release.", required: false),
        new Param("name", ParamType.String, "Name of the new track (default: <track> Sampled).", required: false),
      ],
      Result: "{ trackId, rackId, samples, folder }",
      Undoable: false
    ) { AllowInScripts = false, AllowAsyncInActionMacros = false, Category = "CV" },
    async a => {
      // An empty or missing name is passed on as null rather than as an empty string.
      var name = a.String("name", "");
      var result = await s.AutoSampleAsync(a.Id("trackId"), a.Id("deviceId"),
        new AutoSamplePlan(
          a.Integer("lowNote", def.LowNote), a.Integer("highNote", def.HighNote), a.Integer("step", def.Step),
          a.Integer("layers", def.VelocityLayers),
          a.Number("noteSeconds", def.NoteSeconds), a.Number("releaseSeconds", def.ReleaseSeconds),
          name.Length == 0 ? null : name));
      return new JsonObject {
        ["trackId"] = result.TrackId, ["rackId"] = result.RackId,
        ["samples"] = result.Samples, ["folder"] = result.Folder };
    });

    // Cancel is registered synchronously, takes no arguments and always returns null.
    r.Register(new CommandInfo(
      Name: "cv.cancelAutoSample",
      Title: "Cancel Auto Sample",
      Description: "Stop a running Auto Sampler take (nothing is created).",
      Parameters: [],
      Result: "null", Undoable: false
    ) { AllowInScripts = false, Category = "CV" },
      _ => { s.CancelAutoSample(); return null; });
  }

  /// <summary>
  /// Registers the four Finish Line commands; the status, item JSON and note writing they use live
  /// further down in this class.
  /// </summary>
  private static void RegisterFinishLine(CommandRegistry r, DawSession s) {
    // The status is recomputed on every call; the open flag filters only the items list, so stages
    // and the export gate still cover the whole report.
    r.Register(new CommandInfo(
      Name: "finish.status",
      Title: "Finish Line Status",
      Description: "Readiness 0-100 % overall and per stage, each item with state, reason, place and Fix; the deadline (docs: Finish Line).",
      Parameters: [Param("open", ParamType.Boolean, "Only failing or unknown items.", required: false)],
      Result: "{ overall, stage, profile, text, deadline, stages, items: [{ id, stage, state, reason, bar, trackId, fix }], exportGate }",
      Undoable: false
    ) { Category = FinishAuthor },
      a => FinishJson(s, s.FinishStatus(), openOnly: a.Bool("open", false)));

    r.Register(new CommandInfo(
      Name: "finish.setItemState",
      Title: "Set Finish Item State",
      Description: "Snooze an item, mark it not applicable, or clear that. One Undo step.",
      Parameters: [
        Param("id", ParamType.String, "Item id.", required: true),
        Param("state", ParamType.String, "snoozed, notApplicable or clear.", required: true),
        Param("until", ParamType.String, "Snooze until yyyy-MM-dd.", required: false),
        Param("days", ParamType.Integer, "Snooze for days.", required: false),
      ],
      Result: "null", Undoable: true),
      a => {
        // An unknown id is rejected before the state is read, so a bad id fails even when the
        // state is valid.
        if (FinishLine.CheckOf(a.String("id")) == null) {
          throw new ArgumentException($"Unknown Finish Line item '{a.String("id")}'.");
        }

        // The state is trimmed and lower-cased, so " NotApplicable " matches the notapplicable
        // case.
        switch ((a.String("state", "").Trim().ToLowerInvariant())) {
          case "snoozed": {
            // A present but empty until fails in ParseDay instead of being ignored.
            var until = a.Has("until") ? ParseDay(a.String("until", "")) : (DateOnly?)null;
            var days = a.Has("days") ? a.Integer("days", 0) : (int?)null;
            // An explicit until wins over days; days counts from the session's Today, so days = 7
            // snoozes until Today plus seven. With neither given, the snooze has no end date.
            s.SetFinishItemState(a.String("id"), FinishMarkKind.Snoozed, until ?? (days is { } d ? s.Today.AddDays(d) : null));
            break;
          }
          case "notapplicable":
            s.SetFinishItemState(a.String("id"), FinishMarkKind.NotApplicable);
            break;
          case "clear":
            // A null kind removes any snooze or not-applicable mark.
            s.SetFinishItemState(a.String("id"), null);
            break;
          default:
            throw new ArgumentException($"finish.setItemState: unknown state '{a.String("state", "")}'.");
        }
        return null;
      });

    r.Register(new CommandInfo(
      Name: "finish.setDeadline",
      Title: "Set Finish Deadline",
      Description: "The deadline and its target readiness. One Undo step.",
      Parameters: [
        Param("date", ParamType.String, "yyyy-MM-dd.", required: false),
        Param("target", ParamType.Integer, "1-100 %.", required: false),
        Param("clear", ParamType.Boolean, "No deadline.", required: false),
      ],
      Result: "null", Undoable: true),
      a => {
        // Clear takes priority, so date and target are ignored when clear is true.
        if (a.Bool("clear", false)) {
          s.SetFinishDeadline(null, null, clearDeadline: true);
        } else {
          // Date and target are passed as null when absent, leaving SetFinishDeadline to decide
          // what an omitted value means.
          s.SetFinishDeadline(a.Has("date") ? ParseDay(a.String("date", "")) : (DateOnly?)null,
            a.Has("target") ? a.Integer("target", 0) : (int?)null);
        }
        return null;
      });

    r.Register(new CommandInfo(
      Name: "finish.toNotes",
      Title: FinishToNotesLabel,
      Description: "An item as a note at its bar and track, with its Fix only if the note Fix rules allow it. One Undo step.",
      Parameters: [
        Param("id", ParamType.String, "Item id.", required: true),
        Param("origin", ParamType.String, "Set by the call's path.", required: false),
      ],
      Result: "{ id, existing, fixDropped }", Undoable: true),
      a => FinishToNotes(r, s, a.String("id"), a.Has("origin") ? ParseOrigin(a.String("origin")) : AnnotationOrigin.Local));
  }

  /// <summary>yyyy-MM-dd, culture-invariant.</summary>
  private static DateOnly ParseDay(string text) {
    // Only the exact pattern is accepted after trimming, so a month or day without its leading
    // zero is rejected.
    if (!DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var date)) {
      throw new ArgumentException("A day is written yyyy-MM-dd.");
    }
    return date;
  }

  /// <summary>
  /// Day writes the same invariant format that ParseDay reads back.
  /// </summary>
  private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>Writes an item as a note at its bar and track. The Fix comes along only when the note Fix
  /// rules allow it; otherwise <c>fixDropped</c> says why. Writing the same item twice leaves one note.</summary>
  internal static JsonObject FinishToNotes(CommandRegistry r, DawSession s, string itemId, AnnotationOrigin origin) {
    // The id is checked against the known checks first; Find is only called for ids that pass this
    // check.
    if (FinishLine.CheckOf(itemId) == null) {
      throw new ArgumentException($"Unknown Finish Line item '{itemId}'.");
    }
    var item = s.FinishStatus().Find(itemId);
    // Passing items are refused, so only failing, unknown or marked items become notes.
    if (item.Result == FinishState.Pass) {
      throw new ArgumentException($"{item.Title}: it passes, nothing to note.");
    }
    // The cleaned and length-limited text also serves as the identity for the duplicate check
    // below.
    var text = DawSession.CleanText($"{item.Title}: {item.Reason}", Annotation.MaxText);

    // A duplicate is an open note by the Finish Line author with exactly this text; a closed note
    // does not count, so the item can be written again once its note is closed.
    var already = s.Project.Annotations.FirstOrDefault(n => n.IsOpen && n.Author == FinishAuthor && n.Text == text);
    if (already != null) {
      // When a duplicate exists, its id is returned with existing set to true, and no new note is
      // added.
      return new JsonObject {
        ["id"] = already.Id,
        ["existing"] = true,
        ["fixDropped"] = null,
      };
    }

    AnnotationFix? fix = null;
    string? fixDropped = null;
    // A Fix that fails the note Fix rules, or whose arguments are not valid JSON, is left off and
    // its error message is returned as fixDropped. The note is still written, and any other
    // exception propagates.
    if (item.Fix is { } offered) {
      try {
        fix = AnnotationFixPolicy.Validate(r, offered.Operation, JsonNode.Parse(offered.Arguments), offered.Title);
      } catch (Exception e) when (e is ArgumentException or JsonException) {
        fixDropped = e.Message;
      }
    }

    var id = s.AddAnnotation(new Annotation(0, text) {
      Label = item.Check.Blocker || item.Stage == FinishStage.Master ? AnnotationLabel.Blocker : AnnotationLabel.Todo,
      Author = FinishAuthor,
      Origin = origin,
      Start = item.Beat,
      TrackId = item.TrackId is { } t && DawSession.AnnotationTrackExists(s.Project, t) ? t : null,
      Fix = fix,
    }, label: FinishToNotesLabel);

    return new JsonObject {
      ["id"] = id,
      ["existing"] = false,
      ["fixDropped"] = fixDropped,
    };
  }

  /// <summary>One Finish Line item as JSON.</summary>
  internal static JsonObject FinishItemJson(DawSession s, FinishItem i) {
    // Arguments that fail to parse become null args, but the fix's operation and title are still
    // reported.
    JsonNode? args = null;
    if (i.Fix is { } fix) {
      try {
        args = JsonNode.Parse(fix.Arguments);
      } catch (JsonException) {
        args = null;
      }
    }
    var item = new JsonObject {
      ["id"] = i.Id,
      ["stage"] = FinishLine.StageId(i.Stage),
      ["title"] = i.Title,
      ["state"] = FinishLine.StateId(i.State),
      ["result"] = FinishLine.StateId(i.Result),
      ["reason"] = i.Reason,
      ["weight"] = i.Check.Weight,
      ["blocker"] = i.Check.Blocker,
    };
    // Genres are sorted ordinally so the array order does not depend on how the check stores them.
    item["genres"] = new JsonArray(i.Check.Genres.OrderBy(g => g, StringComparer.Ordinal)
      .Select(g => (JsonNode)g).ToArray());
    item["beat"] = i.Beat;
    // The bar comes from the item's beat through the project's time signature; an item without a
    // beat gets a null bar.
    item["bar"] = i.Beat is { } b ? MusicalPosition.FromBeats(b, s.Project.TimeSignature).Bar : (JsonNode?)null;
    item["trackId"] = i.TrackId;
    item["fix"] = i.Fix switch {
      null => null,
      var f => new JsonObject {
        ["operation"] = f.Operation,
        ["title"] = f.Title,
        ["args"] = args,
      },
    };
    // until is filled only for a snoozed mark that has an end date; other marks and open-ended
    // snoozes give null.
    item["until"] = i.Mark is { Kind: FinishMarkKind.Snoozed, Until: { } until } ? Day(until) : null;
    item["byGenre"] = i.ByGenre;
    item["open"] = i.Check.Open;
    return item;
  }

  /// <summary>The whole Finish Line report as JSON, as the <c>finish.status</c> result.</summary>
  internal static JsonObject FinishJson(DawSession s, FinishReport report, bool openOnly = false) => new JsonObject {
    ["overall"] = report.OverallPercent,
    ["stage"] = report.Current is { } current ? FinishLine.StageId(current) : null,
    ["profile"] = EnergyTargets.ProfileName(report.Genre),
    ["today"] = Day(report.Today),
    ["text"] = FinishLine.StatusText(report),
    ["deadline"] = new JsonObject {
      ["date"] = report.Deadline.Date is { } date ? Day(date) : (JsonNode?)null,
      ["target"] = report.Deadline.Target,
      ["daysLeft"] = report.Deadline.DaysLeft,
      ["perDay"] = report.Deadline.PerDay is { } pace ? Math.Round(pace, 1) : (JsonNode?)null,
      ["reached"] = report.Deadline.Reached,
    },
    ["stages"] = new JsonArray(report.Stages.Select(x => (JsonNode)new JsonObject {
      // Each stage carries its counts per state, and its score goes through ScoreValue before
      // output.
      ["id"] = FinishLine.StageId(x.Stage),
      ["title"] = x.Title,
      ["weight"] = x.Weight,
      ["score"] = ScoreValue(x.Score),
      ["passed"] = x.Passed,
      ["failed"] = x.Failed,
      ["unknown"] = x.Unknown,
      ["snoozed"] = x.Snoozed,
      ["notApplicable"] = x.NotApplicable,
    }).ToArray()),
    ["items"] = new JsonArray(report.Items.Where(i => !openOnly || i.IsOpen)
      .Select(i => (JsonNode)FinishItemJson(s, i)).ToArray()),
    ["exportGate"] = new JsonArray(FinishLine.ExportGate(report).Select(i => (JsonNode)i.Id).ToArray()),
  };
}
