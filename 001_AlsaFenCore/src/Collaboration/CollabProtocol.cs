/*
 * Builds and reads collaboration frames whose first byte picks the kind: kind 1 holds a UTF-8 JSON
 * envelope with version, type, random message id, sequence and payload, and kind 2 holds a raw
 * media chunk behind a fixed 49-byte binary header. Decode hands back either a Message or a Chunk,
 * which callers tell apart by type. The Str and Long helpers then pull checked fields out of a
 * decoded payload. Bad input throws CollabProtocolException with a short code. Link state names,
 * the room record and a server exception carrying an HTTP status sit alongside.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

/// <summary>JSON-versioned DAW collaboration frames, with chunk frames for media.</summary>
public static class CollabProtocol
{
    public const int Version = 1;
    public const string Hello = "HELLO";
    public const string Welcome = "WELCOME";
    public const string Snapshot = "PROJECT_SNAPSHOT";
    public const string Operation = "PROJECT_OPERATION";
    public const string Presence = "PEER_PRESENCE";
    public const string AssetAnnounce = "ASSET_ANNOUNCE";
    public const string AssetRequest = "ASSET_REQUEST";
    public const string AssetChunk = "ASSET_CHUNK";
    public const string Error = "ERROR";
    public const string Bye = "BYE";

    // Frame size ceilings.
    public const int MaxMessageBytes = 72 * 1024 * 1024;
    public const int MaxOperationBytes = 8 * 1024 * 1024;
    public const int MaxPresenceBytes = 4 * 1024;

    const byte JsonFrame = 1;
    const byte ChunkFrame = 2;
    // frame kind (1) + 32-byte hash + 8-byte offset + 8-byte total
    const int ChunkHeader = 1 + 32 + 8 + 8;
    /// <summary>
    /// Limits only the data after the header, so a chunk frame is at most 49 + 16384 = 16433 bytes.
    /// </summary>
    const int MaxChunkData = 16 * 1024;

    public static byte[] Encode(string type, JsonObject payload, long sequence)
    {
        var envelope = new JsonObject
        {
            ["version"] = Version,
            ["type"] = type,
            ["message_id"] = Guid.NewGuid().ToString("N"),
            ["sequence"] = sequence,
            ["payload"] = payload,
        };
        var json = System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString());
        // One byte longer than the JSON so the kind byte fits at index 0 ahead of the body.
        var frame = new byte[json.Length + 1];
        frame[0] = JsonFrame;
        json.CopyTo(frame, 1);
        return frame;
    }

    public static byte[] EncodeChunk(string hash, long offset, long total, ReadOnlySpan<byte> data)
    {
        var frame = new byte[ChunkHeader + data.Length];
        frame[0] = ChunkFrame;
        // The decoded hash fills bytes 1 to 32, so the hash is expected as 64 hex digits. The
        // offset at byte 33 and the total at byte 41 follow in big-endian order, matching what
        // Decode reads back.
        Convert.FromHexString(hash).CopyTo(frame, 1);
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(33), offset);
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(41), total);
        data.CopyTo(frame.AsSpan(ChunkHeader));
        return frame;
    }

    public static object Decode(byte[] frame)
    {
        // The extra byte allows for the kind byte on top of a body of MaxMessageBytes.
        if (frame.Length == 0 || frame.Length > MaxMessageBytes + 1)
        {
            throw new CollabProtocolException("too_large", "Invalid frame size.");
        }
        if (frame[0] == ChunkFrame)
        {
            // Rejects frames shorter than the header and chunks longer than MaxChunkData; for
            // example a 50-byte frame carries exactly one data byte.
            if (frame.Length < ChunkHeader || frame.Length - ChunkHeader > MaxChunkData)
            {
                throw new CollabProtocolException("invalid_chunk", "Invalid media chunk frame.");
            }
            // The hash comes back as lowercase hex, so an uppercase hash given to EncodeChunk
            // returns lowercased. Data is a view over the frame array rather than a copy.
            return new Chunk(
                Convert.ToHexStringLower(frame.AsSpan(1, 32)),
                BinaryPrimitives.ReadInt64BigEndian(frame.AsSpan(33)),
                BinaryPrimitives.ReadInt64BigEndian(frame.AsSpan(41)),
                frame.AsMemory(ChunkHeader));
        }
        if (frame[0] != JsonFrame)
        {
            throw new CollabProtocolException("invalid_frame", "Unknown frame kind.");
        }
        JsonNode? node;
        try
        {
            // Parsing skips the kind byte, and nesting deeper than 80 levels raises JsonException,
            // which is reported as invalid_json.
            node = JsonNode.Parse(frame.AsSpan(1), documentOptions: new JsonDocumentOptions { MaxDepth = 80 });
        }
        catch (JsonException error)
        {
            throw new CollabProtocolException("invalid_json", "Malformed message: " + error.Message);
        }
        // The version must be a JSON integer equal to Version; a string such as "1" fails
        // TryGetValue and is rejected.
        if (node is not JsonObject root
            || root["version"] is not JsonValue version
            || !version.TryGetValue(out int v) || v != Version)
        {
            throw new CollabProtocolException("invalid_envelope", "Unsupported message version.");
        }
        if (root["type"] is not JsonValue typeValue
            || !typeValue.TryGetValue(out string? type) || type.Length is 0 or > 40)
        {
            throw new CollabProtocolException("invalid_envelope", "Missing message type.");
        }
        if (root["payload"] is not JsonObject payload)
        {
            throw new CollabProtocolException("invalid_envelope", "Missing message payload.");
        }
        // Sequence is optional: a missing or non-integer value becomes 0. Bytes records the JSON
        // length without the kind byte.
        var sequence = root["sequence"] is JsonValue seqValue && seqValue.TryGetValue(out long s) ? s : 0;
        return new Message(type, payload, sequence, frame.Length - 1);
    }

    public static string Str(JsonObject o, string key, int maxLength = 256)
    {
        if (o[key] is JsonValue value && value.TryGetValue(out string? text) && text.Length <= maxLength)
        {
            return text;
        }
        throw new CollabProtocolException("invalid_payload", $"'{key}' must be a string.");
    }
    public static string? OptStr(JsonObject o, string key, int maxLength = 256)
        => o[key] is null ? null : Str(o, key, maxLength);
    public static long Long(JsonObject o, string key)
    {
        if (o[key] is JsonValue value && value.TryGetValue(out long number))
        {
            return number;
        }
        // Falls back to whole doubles such as 42.0. The 9e15 bound keeps the value below 2^53,
        // where a double holds every integer exactly, so the cast loses nothing.
        if (o[key] is JsonValue value2 && value2.TryGetValue(out double real)
            && real == Math.Floor(real) && Math.Abs(real) < 9e15)
        {
            return (long)real;
        }
        throw new CollabProtocolException("invalid_payload", $"'{key}' must be an integer.");
    }
    public static long OptLong(JsonObject o, string key, long fallback)
        => o[key] is null ? fallback : Long(o, key);

    public sealed record Message(string Type, JsonObject Payload, long Sequence, int Bytes);
    public sealed record Chunk(string Hash, long Offset, long Total, ReadOnlyMemory<byte> Data);
}

/// <summary>Link state reported to collaborators.</summary>
public static class CollabLinkStates
{
    /// <summary>
    /// Any state not listed, including undefined enum values, is named FAILED.
    /// </summary>
    public static string Name(CollabLinkState state) => state switch
    {
        CollabLinkState.Connecting => "CONNECTING",
        CollabLinkState.DirectP2p => "DIRECT_P2P",
        CollabLinkState.TurnRelay => "TURN_RELAY",
        CollabLinkState.Disconnected => "DISCONNECTED",
        _ => "FAILED",
    };

    /// <summary>
    /// Only direct and relayed links count as connected; Connecting does not.
    /// </summary>
    public static bool IsConnected(CollabLinkState state)
        => state is CollabLinkState.DirectP2p or CollabLinkState.TurnRelay;
}

/// <summary>A collaboration room with its invite, peer limit and expiry.</summary>
public sealed record CollabRoom(string SessionId, string Invite, int MaxPeers,
    DateTimeOffset ExpiresAt, int ProtocolVersion);

/// <summary>Collaboration server failure with a status and protocol code.</summary>
public sealed class CollabServerException(System.Net.HttpStatusCode status, string code, string message)
    : Exception(message)
{
    public System.Net.HttpStatusCode Status { get; } = status;
    public string Code { get; } = code;
}
