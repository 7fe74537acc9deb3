/*
 * Serves the HTTP side of external control. It issues and checks single-use signed confirmation
 * tokens, forwards JSON-RPC calls into the shared request queue, and builds Model Context Protocol
 * tool descriptions from command metadata. It also gates incoming requests. MCP traffic passes
 * through HandleMcpConnection, which authenticates the caller, limits concurrency with _mcpSlots,
 * and buffers and validates a POST body before the next middleware runs. Browser traffic under
 * /remote goes through HandleRemote, which checks the host and then serves files from RemoteFiles
 * with byte ranges, pairs a device in HandlePair, or upgrades to a phone WebSocket in
 * HandlePhoneSocket. Admitted phones live in _clients; when one disconnects, its pending gesture
 * moves to _orphanGestures.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using AlsaFen.Core.Persistence;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    /// <summary>
    /// The token is 16 random nonce bytes, then 8 bytes of UTC ticks, then the MAC, all
    /// Base64-encoded. AcceptConfirmationState reads it back only when the decoded total is 56
    /// bytes, so the MAC must stay 32 bytes long.
    /// </summary>
    internal string NewConfirmationState(string tool, JsonObject args)
    {
        // The nonce makes each token distinct, so AcceptConfirmationState can refuse a second use
        // by remembering nonces.
        var nonce = RandomNumberGenerator.GetBytes(16);
        var ticks = DateTime.UtcNow.Ticks;
        var mac = ConfirmationMac(tool, args, nonce, ticks);
        return Convert.ToBase64String([.. nonce, .. BitConverter.GetBytes(ticks), .. mac], Base64FormattingOptions.None);
    }

    /// <summary>
    /// A token passes only if it decodes to exactly 56 bytes, its MAC matches one recomputed from
    /// the tool and arguments given now, and its age is within ConfirmationLifetime. Its nonce must
    /// also not have been accepted before.
    /// </summary>
    internal bool AcceptConfirmationState(string tool, JsonObject args, string state)
    {
        Span<byte> raw = stackalloc byte[56];
        // TryFromBase64String fails when the data would not fit the 56-byte span, and the count
        // check rejects shorter data, so only exactly 56 bytes go on.
        if (!Convert.TryFromBase64String(state, raw, out var count) || count != raw.Length)
            return false;
        var nonce = raw[..16];
        var ticks = BitConverter.ToInt64(raw[16..24]);
        // FixedTimeEquals takes the same time wherever the bytes differ. The expected MAC is
        // recomputed from the current tool and arguments, so a token issued for different
        // arguments gives a different value.
        if (!CryptographicOperations.FixedTimeEquals(raw[24..], ConfirmationMac(tool, args, nonce, ticks)))
            return false;
        var now = DateTime.UtcNow;
        // Ticks later than now are refused, as are tokens older than the lifetime. With a
        // five-minute lifetime, a token issued four minutes ago passes and one issued six minutes
        // ago fails.
        if (ticks > now.Ticks || now - new DateTime(ticks, DateTimeKind.Utc) > ConfirmationLifetime)
            return false;
        // Pruning cannot readmit a token. An entry is stamped with its acceptance time, which is
        // never earlier than its issue time, so any nonce old enough to drop belongs to a token
        // the age check above already refuses.
        foreach (var key in _answeredConfirmations.Where(p => now - p.Value > ConfirmationLifetime).Select(p => p.Key).ToList())
            _answeredConfirmations.TryRemove(key, out _);
        // TryAdd returns false for a nonce already recorded, so replaying the same state string
        // fails the second time.
        return _answeredConfirmations.TryAdd(Convert.ToHexString(nonce), now);
    }

    /// <summary>
    /// Wraps a method and its arguments as a JSON-RPC 2.0 request and queues it with the epoch
    /// current at call time. Either the caller's token or server shutdown cancels it.
    /// </summary>
    private async Task<JsonNode> McpRpc(string method, JsonObject args, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        // A JsonNode can have only one parent, so the arguments are deep-cloned before they are
        // attached under params.
        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = 1,
            ["method"] = method,
            ["params"] = args.DeepClone()
        };
        try
        {
            // Interlocked.Read gives an untorn read of the 64-bit epoch even while another thread
            // changes it.
            return await Enqueue(new Pending(Interlocked.Read(ref _epoch), request, null, null, linked.Token)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Only a shutdown-caused cancellation becomes a JSON-RPC error with code -32003; a
            // cancellation by the caller alone still propagates as an exception.
            return Error(null, -32003, "External control is stopping; queued request discarded.");
        }
    }

    /// <summary>
    /// Takes no arguments: the properties are empty and additionalProperties is false, so any
    /// argument is rejected by the schema.
    /// </summary>
    private static Tool StateTool() => new()
    {
        Name = "daw_state",
        Title = "Active GAS Music Studio Project",
        Description = "Read active project name and epoch, transport and clip selection. Refresh after changing tabs; project.id guards subsequent tool calls.",
        InputSchema = JsonSerializer.SerializeToElement(new JsonObject { ["type"] = "object", ["properties"] = new JsonObject(), ["additionalProperties"] = false }),
        Annotations = new ToolAnnotations { ReadOnlyHint = true, DestructiveHint = false, OpenWorldHint = false }
    };

    /// <summary>
    /// jobId is required and image is optional; both are described in the schema.
    /// </summary>
    private static Tool JobTool() => new()
    {
        Name = "daw_job",
        Title = "Background Job",
        Description = "How far a long render got, and its result when status is done: daw_automix_analyze, daw_automix_apply, daw_automix_accept, daw_automix_applyAll, daw_master_assistant, daw_meter_analyze, daw_device_explainChain and daw_meter_explainBand answer with a jobId at once. Read it every few seconds. Stop Auto Mix with daw_automix_cancel, an analysis with daw_meter_cancelAnalysis, Explain Chain with daw_device_cancelExplain.",
        InputSchema = JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["jobId"] = new JsonObject { ["type"] = "string", ["description"] = "The jobId the long call answered with." },
                ["image"] = new JsonObject { ["type"] = "boolean", ["description"] = "With an analysis: also a PNG chart of its spectrum and bars." }
            },
            ["required"] = new JsonArray("jobId"),
            ["additionalProperties"] = false
        }),
        Annotations = new ToolAnnotations { ReadOnlyHint = true, DestructiveHint = false, OpenWorldHint = false }
    };

    /// <summary>
    /// Turns one command description into a tool. Every tool requires projectEpoch before its own
    /// parameters. The name swaps dots for underscores, so meter.analyze becomes daw_meter_analyze.
    /// If a field this method reads is missing, it throws instead of producing a tool.
    /// </summary>
    private static Tool CommandTool(JsonObject info)
    {
        var command = info["name"]!.GetValue<string>();
        var properties = new JsonObject { ["projectEpoch"] = new JsonObject { ["type"] = "integer", ["description"] = "Active project.id from daw_state. Refresh after switching projects." } };
        var required = new JsonArray { "projectEpoch" };
        foreach (var raw in info["parameters"]!.AsArray())
        {
            var parameter = raw!.AsObject();
            var type = parameter["type"]!.GetValue<string>();
            var schema = new JsonObject { ["description"] = parameter["description"]!.GetValue<string>() };
            // integerlist becomes an array of integers, json gets no type so any JSON value fits,
            // and every other type string is copied as the schema type.
            if (type == "integerlist") { schema["type"] = "array"; schema["items"] = new JsonObject { ["type"] = "integer" }; }
            else if (type != "json") schema["type"] = type;
            properties[parameter["name"]!.GetValue<string>()] = schema;
            if (parameter["required"]!.GetValue<bool>()) required.Add(parameter["name"]!.GetValue<string>());
        }
        // Only these two commands get the extra image flag, which asks for a PNG chart.
        if (command is "meter.spectrum" or "meter.analyze")
            properties["image"] = new JsonObject { ["type"] = "boolean", ["description"] = "Also a PNG chart of the spectrum (and, for an analysis read with daw_job, of each bar's loudness)." };
        // A read command is read-only and idempotent. A write that IdempotentCommand matches, such
        // as transport.stop, is idempotent and not destructive. Every other write is marked
        // destructive.
        var read = McpReads.Contains(command);
        return new()
        {
            Name = "daw_" + command.Replace('.', '_'),
            Title = info["title"]!.GetValue<string>(),
            Description = info["description"]!.GetValue<string>() + " Result: " + info["result"]!.GetValue<string>() +
                (info["undoable"]!.GetValue<bool>() ? " One Undo step." : "") +
                (info["background"]!.GetValue<bool>() ? " Long render: answers at once with a jobId, and daw_job gives the progress and this result." : ""),
            InputSchema = JsonSerializer.SerializeToElement(new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required, ["additionalProperties"] = false }),
            Annotations = new ToolAnnotations
            {
                ReadOnlyHint = read,
                DestructiveHint = !read && !IdempotentCommand(command),
                IdempotentHint = read || IdempotentCommand(command),
                OpenWorldHint = false
            }
        };
    }

    // Setters, stop, locate and loop choices can run twice without producing another state.
    internal static bool IdempotentCommand(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name, @"\.set[A-Z]") ||
        name is "transport.stop" or "transport.locate" or "marker.locate" or "song.setLoop";

    /// <summary>
    /// The checks run in order: query string, Origin header and authentication, then a concurrency
    /// slot, so a refused request never holds a slot.
    /// </summary>
    private async Task HandleMcpConnection(HttpContext context, RequestDelegate next)
    {
        if (context.Request.QueryString.HasValue)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // Browsers attach an Origin header to cross-origin and POST requests, so refusing any
        // Origin keeps web pages from driving this endpoint even with a valid credential.
        if (context.Request.Headers.ContainsKey("Origin") || !Authenticate(context.Request.Headers.Authorization.ToString()))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        // A zero timeout makes WaitAsync answer at once; with no free slot the caller gets 503
        // instead of waiting in line.
        if (!await _mcpSlots.WaitAsync(0, context.RequestAborted).ConfigureAwait(false))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        try
        {
            if (HttpMethods.IsPost(context.Request.Method))
            {
                using var assemble = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _stop.Token);
                // The whole body must arrive within five seconds. The resulting cancellation is
                // caught below and turned into 408.
                assemble.CancelAfter(TimeSpan.FromSeconds(5));
                using var body = new MemoryStream();
                var chunk = new byte[8192];
                int count;
                while ((count = await context.Request.Body.ReadAsync(chunk, assemble.Token).ConfigureAwait(false)) > 0)
                {
                    // The size is checked before writing, so the buffer never exceeds 65536 bytes.
                    // With 60000 bytes held, a further 8192-byte chunk gets 413.
                    if (body.Length + count > 65536) { context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge; return; }
                    body.Write(chunk, 0, count);
                }
                try
                {
                    // GetBuffer avoids a copy, but its array can be longer than the content, so
                    // only the first Length bytes are parsed.
                    using var json = JsonDocument.Parse(body.GetBuffer().AsMemory(0, (int)body.Length), new() { MaxDepth = 32 });
                    // Only a single JSON object passes; arrays and scalars at the root become 400.
                    if (json.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
                    CheckJsonFields(json.RootElement);
                }
                catch (JsonException) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
                // The original stream has been read to the end, so the next middleware gets the
                // rewound copy. The finally block restores the original afterwards.
                var original = context.Request.Body;
                body.Position = 0;
                context.Request.Body = body;
                try { await next(context).ConfigureAwait(false); }
                finally { context.Request.Body = original; }
                return;
            }
            // Non-POST requests skip body checks but still hold a slot until the next middleware
            // returns.
            await next(context).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The status can change only while the response has not started; otherwise the
            // cancellation is swallowed.
            if (!context.Response.HasStarted) context.Response.StatusCode = StatusCodes.Status408RequestTimeout;
        }
        finally { _mcpSlots.Release(); }
    }

    // JsonDocument keeps duplicate properties, and a graph returned by the parser itself has no cycle.
    private static void CheckJsonFields(JsonElement value)
    {
        // The recursion visits every object at every depth, which parsing limits to 32. Names
        // compare ordinally, so "id" and "Id" are not duplicates.
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException();
                CheckJsonFields(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) CheckJsonFields(element);
    }

    /// <summary>Remote browser sessions. Communicates with the external-control branch only through existing validated external commands.</summary>
    public RemoteDeviceStore Remote { get; init; } = null!;

    /// <summary>Number of manually paired phone sessions currently connected.</summary>
    public int PhoneCount => _clients.Values.Count(c => c.Device is not null);

    /// <summary>Loopback external-control WebSocket port.</summary>
    public int Port => _options.WebSocketPort;

    /// <summary>Whether the endpoint uses TLS.</summary>
    public bool TlsEnabled => _options.TlsEnabled;

    /// <summary>
    /// With network access allowed or no Remote store, any address passes once control is enabled;
    /// otherwise only loopback does.
    /// </summary>
    private bool ControlAllowedFrom(HttpContext context)
    {
        if (!ControlEnabled) return false;
        if (_options.AllowNetwork || Remote is null) return true;
        var remote = context.Connection.RemoteIpAddress;
        // Normalise the IPv4-mapped form so either loopback socket qualifies.
        if (remote is not null && remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        // A connection with no remote address is refused.
        return remote is not null && IPAddress.IsLoopback(remote);
    }

    // Bonjour/LAN aliases are ordinary page origins; everything else must not receive a same-origin session.
    internal static bool RemoteHostAllowed(string host)
    {
        // The host may carry a port. [::1]:8443 yields ::1 and studio.local:5000 yields
        // studio.local. An IP literal or localhost passes; any other name must end in .local and
        // contain only ASCII letters, digits, hyphens and dots.
        if (host.Length is > 255 or 0) return false;
        var name = host;
        if (name.StartsWith('[')) // [v6] or [v6]:port
        {
            var closed = name.IndexOf(']');
            if (closed < 0) return false;
            name = name[1..closed];
        }
        else
        {
            // exactly one colon means host:port; several unbracketed colons are an IPv6 literal
            var colon = name.LastIndexOf(':');
            if (colon > 0 && name.IndexOf(':') == colon) name = name[..colon];
        }
        if (IPAddress.TryParse(name, out _)) return true;
        if (name.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        // .local only — never admit an arbitrary DNS name such as attacker.test.
        return name.EndsWith(".local", StringComparison.OrdinalIgnoreCase) &&
               name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');
    }

    // Stops both cross-site and same-host other-port pages.
    private bool SameOrigin(HttpContext context)
    {
        var origin = context.Request.Headers.Origin.ToString();
        var expected = $"{(_options.TlsEnabled ? "https" : "http")}://{context.Request.Host.Value ?? ""}";
        return origin.Length > 0 && string.Equals(origin, expected, StringComparison.OrdinalIgnoreCase);
    }

    // SPA shell, static assets and JSON pairing only. All audio/control actions continue through DAW external commands.
    private async Task HandleRemote(HttpContext context)
    {
        // A query string is allowed only on /remote/ itself; every other path that carries one
        // gets 404.
        var host = context.Request.Host.Value ?? "";
        var response = context.Response;
        if (Remote is null || !RemoteHostAllowed(host) || (context.Request.QueryString.HasValue && context.Request.Path != "/remote/"))
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // These headers are set before routing, so redirects, socket refusals and pairing answers
        // carry them too.
        response.Headers.XContentTypeOptions = "nosniff";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Frame-Options"] = "DENY";
        var path = context.Request.Path.Value ?? "";
        if (path == "/remote") { response.StatusCode = StatusCodes.Status308PermanentRedirect; response.Headers.Location = "/remote/"; return; }
        if (path == "/remote/ws") { await HandlePhoneSocket(context); return; }
        if (path == "/remote/api/pair") { await HandlePair(context); return; }
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }
        // /remote/ maps to index.html and /remote/app.js to app.js; only names found in
        // RemoteFiles are served.
        var relative = path == "/remote/" ? "index.html" : path["/remote/".Length..];
        if (!RemoteFiles.Value.TryGetValue(relative, out var file)) { response.StatusCode = StatusCodes.Status404NotFound; return; }
        var connect = (_options.TlsEnabled ? "wss" : "ws") + "://" + host;
        // connect-src names the same host under the WebSocket scheme so the page can open
        // /remote/ws.
        response.Headers.ContentSecurityPolicy = "default-src 'self'; connect-src 'self' " + connect + "; img-src 'self' data:; media-src 'self'; style-src 'self'; script-src 'self'; manifest-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
        // Images and MP4 video may be cached for an hour; everything else must be revalidated.
        response.Headers.CacheControl = file.Type.StartsWith("image/", StringComparison.Ordinal) || file.Type == "video/mp4" ? "max-age=3600" : "no-cache";
        response.ContentType = file.Type;
        response.Headers.AcceptRanges = "bytes";
        var start = 0;
        var end = file.Data.Length - 1;
        var range = context.Request.Headers.Range.ToString();
        if (!string.IsNullOrEmpty(range))
        {
            if (!TryParseRange(range, file.Data.Length, out start, out end))
            {
                response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                response.Headers.ContentRange = $"bytes */{file.Data.Length}";
                return;
            }
            response.StatusCode = StatusCodes.Status206PartialContent;
            response.Headers.ContentRange = $"bytes {start}-{end}/{file.Data.Length}";
        }
        // For bytes=0-99 on a 1000-byte file this gives 206, Content-Range bytes 0-99/1000 and
        // length 100. A HEAD request gets the headers without the body.
        response.ContentLength = end - start + 1;
        if (HttpMethods.IsGet(context.Request.Method))
            await response.Body.WriteAsync(file.Data.AsMemory(start, end - start + 1), context.RequestAborted);
    }

    // HTML media elements require byte ranges; reject overflow and multipart forms.
    internal static bool TryParseRange(string header, int length, out int start, out int end)
    {
        // The outputs default to the whole file, and a false result leads the caller to 416.
        start = 0;
        end = length - 1;
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.Contains(',') || length == 0)
            return false;
        var parts = header[6..].Split('-');
        if (parts.Length != 2) return false;
        if (parts[0].Length == 0)
        {
            // A suffix range counts from the end: bytes=-500 on 1000 bytes yields 500 to 999, and
            // bytes=-2000 clamps the start to 0.
            if (!int.TryParse(parts[1], out var suffix) || suffix <= 0) return false;
            start = Math.Max(0, length - suffix);
            return true;
        }
        // A start at or past the end cannot be satisfied.
        if (!int.TryParse(parts[0], out start) || start >= length) return false;
        // bytes=N- is open-ended through EOF.
        if (parts[1].Length > 0 && (!int.TryParse(parts[1], out end) || end < start)) return false;
        // The end is clamped, so bytes=900-5000 on 1000 bytes serves 900 to 999.
        end = Math.Min(end, length - 1);
        return true;
    }

    // Same-origin JSON keeps casual HTML-form CSRF out.
    private async Task HandlePair(HttpContext context)
    {
        var response = context.Response;
        // no-store keeps the issued token out of caches.
        response.Headers.CacheControl = "no-store";
        if (!HttpMethods.IsPost(context.Request.Method)) { response.StatusCode = StatusCodes.Status405MethodNotAllowed; return; }
        // Both a matching Origin and a JSON content type are required before the body is read.
        if (!SameOrigin(context) || !(context.Request.ContentType ?? "").StartsWith(Json, StringComparison.OrdinalIgnoreCase))
        { response.StatusCode = StatusCodes.Status403Forbidden; return; }
        // A declared length is rejected early. The buffer is one byte larger than the limit so a
        // body without a declared length can still be seen to overflow.
        if (context.Request.ContentLength is > MaxPairBodyBytes) { response.StatusCode = StatusCodes.Status413PayloadTooLarge; return; }
        var buffer = new byte[MaxPairBodyBytes + 1];
        var length = 0;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                // Once length reaches the limit, one free byte remains, so the next non-empty read
                // pushes it past the limit and returns 413; a read never gets an empty slice.
                for (int read; (read = await context.Request.Body.ReadAsync(buffer.AsMemory(length), timeout.Token)) > 0;)
                    if ((length += read) > MaxPairBodyBytes)
                    { response.StatusCode = StatusCodes.Status413PayloadTooLarge; return; }
            }
            catch (OperationCanceledException) { response.StatusCode = StatusCodes.Status408RequestTimeout; return; }
        }
        string? code = null, name = null;
        // Malformed JSON, a non-object root, or a non-string field leaves code or name null. A
        // null code is answered with 403 without calling Pair.
        try { if (JsonNode.Parse(buffer.AsSpan(0, length), documentOptions: new() { MaxDepth = 4 }) is JsonObject body) { if (body["code"] is JsonValue c && c.TryGetValue<string>(out var code2)) code = code2; if (body["name"] is JsonValue n && n.TryGetValue<string>(out var name2)) name = name2; } }
        catch (JsonException) { }
        // Pair also receives the remote address as text, or null when it is unknown.
        var result = code is null ? null : Remote.Pair(code, name, context.Connection.RemoteIpAddress?.ToString());
        response.ContentType = "application/json; charset=utf-8";
        if (result is null) { response.StatusCode = StatusCodes.Status403Forbidden; await response.WriteAsync("{\"error\":\"The pairing code is wrong or expired. Show a new code in GAS Music Studio → Settings → Remote.\"}", context.RequestAborted); return; }
        await response.WriteAsync(new JsonObject { ["token"] = result.Token, ["device"] = new JsonObject { ["id"] = result.Device.Id, ["name"] = result.Device.Name } }.ToJsonString(), context.RequestAborted);
    }

    // A phone is admitted only after a valid hello from a paired device.
    private async Task HandlePhoneSocket(HttpContext context)
    {
        // The Origin is checked before the upgrade, so no socket is accepted for a foreign page.
        if (!SameOrigin(context)) { context.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        if (!await _phoneSlots.WaitAsync(0, context.RequestAborted).ConfigureAwait(false))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        Client? client = null;
        try
        {
            var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            // The send loop starts before the hello is read, so replies can flow while the
            // handshake runs.
            client = new(socket, _stop.Token, context.RequestAborted);
            var send = client.SendLoop();
            try
            {
                var device = await ReceiveHello(client).ConfigureAwait(false);
                // A failed hello returns here, but the finally blocks still stop the send loop,
                // close the socket and release the slot. The client joins _clients, and so
                // PhoneCount, only after a valid hello.
                if (device is null) return;
                client.Device = device.Id;
                _clients.TryAdd(client.Id, client);
                await ReceiveRpc(client).ConfigureAwait(false);
            }
            finally
            {
                // Complete ends the send loop, the loop is awaited so queued frames drain, and
                // only then is the socket closed.
                client.Complete();
                await send.ConfigureAwait(false);
                await client.CloseAsync().ConfigureAwait(false);
            }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            if (client is not null)
            {
                _clients.TryRemove(client.Id, out _);
                // Interlocked.Exchange reads and clears the gesture in one atomic step, so the
                // gesture is handed to _orphanGestures at most once from here.
                var orphan = Interlocked.Exchange(ref client.Gesture, null);
                if (orphan is not null) _orphanGestures.Enqueue(orphan);
                client.Dispose();
            }
            // The slot is released on every path after it was taken, including a failed accept.
            _phoneSlots.Release();
        }
    }
}
