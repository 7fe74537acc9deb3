using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlsaFen.Core.Commands;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// One collaboration operation: the steps of exactly one command, or an explicit restore point. Local operations
/// travel with the <c>base</c> (last shared sequence number seen); sequenced operations (server → client event)
/// additionally carry <c>seq</c> and <c>author</c>.
/// </summary>
/// <param name="Id">Operation id, unique per author.</param>
/// <param name="Author">Author account id.</param>
/// <param name="Base">Last sequence number the client has applied (0 = room start).</param>
/// <param name="Seq">Sequence number; 0 for local (not yet sequenced) operations.</param>
/// <param name="Command">Command id, or null for restore points and history imports.</param>
/// <param name="Args">Command arguments.</param>
/// <param name="Label">Display text for history panels and toasts.</param>
/// <param name="Steps">Document changes of the operation (empty = nothing changed).</param>
public sealed partial record CollabOperation(
    string Id, string Author, long Base, long Seq, string? Command, JsonObject? Args, string Label,
    IReadOnlyList<PatchStep> Steps)
{
    /// <summary>Absolute operation-size cap.</summary>
    public const int MaxSteps = 200_000;

    /// <summary>
    /// Ids are 8 to 64 characters from the URL-safe set; NewId produces 32 hex characters, which
    /// fits this range.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")]
    private static partial Regex IdPattern();

    /// <summary>A new operation id.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Serializes to the wire format (seq omitted for local operations).</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["op"] = Id,
            ["author"] = Author,
            ["base"] = Base,
            ["label"] = Label,
            ["patch"] = DocumentPatch.ToJson(Steps),
        };
        // Local operations carry Seq 0, so the seq field is written only once the server has
        // sequenced the operation.
        if (Seq > 0) o["seq"] = Seq;
        if (Command is not null) o["command"] = Command;
        // Args is deep-cloned, so changing the returned JSON cannot alter this record, and the
        // same node is not attached to two parents.
        if (Args is not null) o["args"] = Args.DeepClone();
        return o;
    }

    /// <summary>
    /// Deserializes a client → server operation (<paramref name="sequenced"/> = false: no seq, author =
    /// <paramref name="sender"/>) or a server → client sequenced event (<paramref name="sender"/> ignored, author
    /// read from the wire).
    /// </summary>
    /// <exception cref="CollabProtocolException">The message isn't a valid operation.</exception>
    public static CollabOperation FromJson(JsonObject o, string sender, bool sequenced)
    {
        // The length cap of 64 is checked before the pattern, which allows the same maximum.
        var id = CollabProtocol.Str(o, "op", 64);
        if (!IdPattern().IsMatch(id)) throw new CollabProtocolException("invalid_operation", "Invalid operation id.");
        var command = CollabProtocol.OptStr(o, "command", 160);
        if (command is not null)
            try { OperationId.Validate(command); }
            catch (ArgumentException) { throw new CollabProtocolException("invalid_operation", "Invalid command id."); }
        var args = o["args"];
        if (args is not null and not JsonObject) throw new CollabProtocolException("invalid_operation", "Arguments must be an object.");
        var label = CollabProtocol.OptStr(o, "label", 200) ?? "";
        // A sequenced message needs seq greater than 0, while a local message must not contain the
        // seq key at all, even with the value 0.
        var seq = sequenced ? CollabProtocol.Long(o, "seq") : 0L;
        if (sequenced ? seq <= 0 : o.ContainsKey("seq"))
            throw new CollabProtocolException("invalid_operation", "Invalid sequence number.");
        // For client messages the author is always the authenticated sender, so a spoofed author
        // field is ignored.
        var author = sequenced ? CollabProtocol.Str(o, "author", 128) : sender;
        var steps = DocumentPatch.FromJson(o["patch"], MaxSteps);
        // Every step is validated before the record is built, so a single bad step rejects the
        // whole operation.
        foreach (var step in steps) CollabDocument.ValidateStep(step);
        // A missing base is read through OptLong rather than failing.
        return new CollabOperation(id, author, CollabProtocol.OptLong(o, "base", 0), seq, command,
            o["args"]?.DeepClone() as JsonObject, label, steps);
    }
}
