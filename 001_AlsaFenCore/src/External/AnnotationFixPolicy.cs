using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core.External;

/// <summary>What a Map's Fix is allowed to be, and how it runs - ONE gate for
/// the endpoints, the script host, and the UI (the host's command-policy
/// lesson; SCRIPTING.md §Fixes). The write it stores runs later, so the ONLY
/// checks that decide it are re-run on the JSON when it is READ back
/// (out-of-band, manual, or daemon-era edits; Assertions.md).</summary>
public static class AnnotationFixPolicy
{
   /// <summary>set.* names deleted, or edited into a DIFFERENT value, requested
   /// music - a checklist item that is still true cannot be one click away.
   /// transport.*, signature.*, selection.*, project.* describe the session,
   /// changed only on request (Assertions.md, the scan's lesson).</summary>
   static readonly HashSet<string> NotFixable = new(StringComparer.Ordinal)
   {
      "device.remove", "arrangement.applyAdvice", "arrangement.autoArrange",
      "structure.apply", "chord.clear", "tempo.clear", "automation.clear",
      "pattern.clear", "drumrack.clearPad", "mixspace.resetAll", "channel.reset",
      "automix.remove", "master.assistantRemove", "session.fromArrangement",
      "session.toArrangement", "edit.undo", "edit.redo",
   };

   /// <summary>Why OPERATION may not be a Fix, or null: unknown, not one Undo
   /// step, deletes/replaces, not remote, no device open (compact), not
   /// scriptable (the script host's own gate).</summary>
   public static string? Refusal(CommandRegistry registry, string operation)
   {
      // The checks run in order, so the first failing rule supplies the message.
      var info = registry.Find(operation);
      if (info is null) return $"Unknown operation '{operation}'.";
      if (operation.StartsWith("notes.", StringComparison.Ordinal))
         return "A Fix cannot edit notes.";
      if (operation.StartsWith("finish.", StringComparison.Ordinal))
         return "A Fix cannot edit the Finish Line or send it to notes.";
      if (!info.Undoable || registry.IsAsync(operation))
         return $"{operation} is not one Undo step, so it cannot be a Fix.";
      // This is an ordinal, exact-name match, so only the listed operations are refused by name.
      if (RemoteCommandPolicy.DeletesMusic.Contains(operation) || NotFixable.Contains(operation))
         return $"{operation} deletes or replaces material; it cannot be a Fix.";
      if (RemoteCommandPolicy.IsCompactOnly(operation) || !RemoteCommandPolicy.Allows(registry, operation))
         return $"{operation} is not open to remote control, so it cannot be a Fix.";
      if (!ScriptHost.IsAvailableInLocalScripts(registry, info))
         return $"{operation} is not open to scripts, so it cannot be a Fix.";
      return null;
   }

   /// <summary>Validated + frozen at attach (terminology.md: Snapshot): the
   /// args are re-serialised, refusals applied, and the ARGUMENT SCHEMA is
   /// checked NOW - a Fix that cannot even validate is refused at attach,
   /// not at press.</summary>
   public static AnnotationFix Validate(CommandRegistry registry, string operation,
      JsonNode? arguments, string? title)
   {
      if (Refusal(registry, operation) is { } refusal) throw new ArgumentException(refusal);
      // Null args become an empty object, and any non-object JSON is refused.
      JsonObject frozen = arguments is null ? new()
         : arguments as JsonObject
           ?? throw new ArgumentException("A Fix's args must be an object.");
      // The args are cloned so later edits to the caller's node cannot change what was validated
      // and stored.
      frozen = (JsonObject)frozen.DeepClone();
      string json = frozen.ToJsonString();
      // The limit is measured in UTF-16 chars of the serialised JSON, not in bytes.
      if (json.Length > 16384) throw new ArgumentException("A Fix's args exceed 16 KiB.");
      try { registry.ValidateArguments(operation, frozen); }
      catch (CommandException e) { throw new ArgumentException("Fix: " + e.Message, e); }
      // Prepare runs the same load and remote checks that a press will, so a Fix that fails them
      // is refused at attach. The "check" title is thrown away.
      Prepare(registry, new(operation, json, "check"));   // plug-in device loads only
      // A blank title falls back to the command's own Title, then is cleaned, limited to 80 and
      // trimmed.
      string name = string.IsNullOrWhiteSpace(title) ? registry.Find(operation)!.Title : title!;
      return new(operation, json, DawSession.CleanText(name, 80).Trim());
   }

   /// <summary>The args a Fix RUNS with at this moment: re-parsed from the
   /// stored JSON (never trusted from the wire/file since attach) and run
   /// through the engine's remote policy (the editor origin just logged).</summary>
   public static JsonObject Prepare(CommandRegistry registry, AnnotationFix fix)
   {
      // The refusal is re-checked at run time because the registry or the stored Fix may have
      // changed since attach.
      if (Refusal(registry, fix.Operation) is { } refusal) throw new ArgumentException(refusal);
      JsonObject args;
      try
      {
         // MaxDepth 32 limits how deeply nested the stored args may be. Deeper input throws
         // JsonException, which is reported as ArgumentException.
         var parsed = JsonNode.Parse(fix.Arguments, null, new System.Text.Json.JsonDocumentOptions { MaxDepth = 32 });
         args = parsed as JsonObject ?? throw new ArgumentException("A Fix's args must be an object.");
      }
      catch (System.Text.Json.JsonException e)
      {
         throw new ArgumentException("A Fix's args are not valid JSON.", e);
      }
      args = RemoteCommandPolicy.ForRemote(fix.Operation, args);
      if (!RemoteCommandPolicy.CanLoad(registry, fix.Operation, args))
         throw new ArgumentException("A Fix loads only built-in devices or scanned plug-ins.");
      return args;
   }

   /// <summary>Runs the note's fix as ONE Undo step (Fix: &lt;title&gt;) by the
   /// CALLER, and marks the note Done (SCRIPTING.md §Fixes). A failing fix
   /// does not change the status. The acting path re-reads the note here: a
   /// fix may itself reconcile the ledger.</summary>
   public static JsonNode? Run(CommandRegistry registry, ulong noteId)
   {
      var session = registry.OwnerSession!;
      var note = session.FindAnnotation(noteId) ?? throw new ArgumentException("Unknown note.");
      var fix = note.Fix ?? throw new ArgumentException("This note has no Fix.");
      // Args are prepared before the atomic block, so a refusal throws before any undo step opens.
      var args = Prepare(registry, fix);
      return session.Atomically($"Fix: {fix.Title}", () =>
      {
         var result = registry.Execute(fix.Operation, args);
         var live = session.FindAnnotation(noteId);   // the sync may have reconciled
         // Only a note that still exists and is open is marked Done. A fix that already closed or
         // removed it is left alone.
         if (live is { IsOpen: true })
            session.SetAnnotationStatus(noteId, AnnotationStatus.Done);
         return result;
      });
   }

   /// <summary>Runs a Finish Line item's DECLARED Fix as ONE Undo step named
   /// "Fix: &lt;item title&gt;" - the item's title, not the row's, so the mark's
   /// step stays the item's step.
   /// The stored args are re-read and re-validated, the ARGUMENT SCHEMA included
   /// - a file edit that broke the schema fails near the program, at press, as
   /// ArgumentException, never as an engine throw. Never done-marks a note:
   /// there is no note, and the status IS the check (SCRIPTING.md §Fixes).</summary>
   public static JsonNode? RunFinishFix(CommandRegistry registry, string itemId)
   {
      var session = registry.OwnerSession!;
      // An unknown item id is refused before any status lookup.
      if (FinishLine.CheckOf(itemId) is null)
         throw new ArgumentException($"Unknown Finish Line item '{itemId}'.");
      var item = session.FinishStatus().Find(itemId);
      var fix = item.Fix ?? throw new ArgumentException($"{item.Title}: no Fix now ({item.Reason})");
      JsonNode? stored;
      // The stored args are parsed without Prepare's depth limit. A parse failure surfaces as
      // ArgumentException, like the later checks.
      try { stored = JsonNode.Parse(fix.Arguments); }
      catch (System.Text.Json.JsonException e) { throw new ArgumentException("A Fix's args are not valid JSON.", e); }
      // Validate re-applies the refusals, the size cap and the schema, and re-cleans the title
      // used to name the undo step.
      fix = Validate(registry, fix.Operation, stored, fix.Title);   // schema re-checked near the program
      var args = Prepare(registry, fix);
      return session.Atomically($"Fix: {fix.Title}", () => registry.Execute(fix.Operation, args));
   }
}
