/*
 * Answers an MCP tool call. It copies the arguments into a mutable JSON object and removes an
 * optional image flag, then routes the call by tool name to the script, RPC, watch or compact-call
 * handlers. It then wraps the JSON-RPC-style response in an MCP result. A gas_ call can pause to
 * ask the user for confirmation through elicitation, and the retry must carry back request state
 * that still matches. If the client sent a progress token, a job that started running is followed
 * to its end, and the shared _followedJobs set keeps two calls from following the same job. A
 * channel strip module's parameters can also be described as JSON.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jint;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using AlsaFen.Engine;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private sealed record RemoteJob(string Id, string Name, DawSession Session, Task<JsonNode?> Work);
    private sealed class RpcError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>
    /// Done runs its continuations asynchronously, so completing it does not run the awaiting code
    /// inline on the completing thread.
    /// </summary>
    private sealed class Watcher(HashSet<string> events)
    {
        public HashSet<string> Events { get; } = events;
        public bool Armed { get; set; }
        public TaskCompletionSource<JsonObject?> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async ValueTask<CallToolResult> HandleCallToolAsync(RequestContext<CallToolRequestParams> request, CancellationToken ct)
    {
        var call = request.Params;
        // Re-parsing each raw JsonElement gives detached, mutable nodes, so later Remove calls and
        // forwarding never touch the request's own parameters.
        var args = new JsonObject();
        if (call?.Arguments is { } arguments)
        {
            foreach (var (key, value) in arguments)
                args[key] = JsonNode.Parse(value.GetRawText());
        }

        var wantImage = false;
        // Only the listed tools accept the image flag, and it is removed so their handlers never
        // see it. For any other tool, an "image" argument stays in args.
        if (call?.Name is "gas_measure" or "gas_job" or "daw_meter_spectrum" or "daw_meter_analyze" or "daw_job"
            && ((IDictionary<string, JsonNode?>)args).Remove("image", out var imageNode))
        {
            if (imageNode is not JsonValue imageValue || !imageValue.TryGetValue<bool>(out var flag))
                throw new McpException("'image' must be true or false.");
            wantImage = flag;
        }

        var server = request.Server;
        // Elicitation counts as available only when the server supports MRTR and the client
        // declares elicitation, either in its capabilities or in this request's meta.
        var canElicit = server.IsMrtrSupported
            && (server.ClientCapabilities?.Elicitation is not null
                || call?.Meta?["io.modelcontextprotocol/clientCapabilities"]?["elicitation"] is JsonObject);

        JsonNode response;
        if (call?.Name is "write_script" or "run_script")
            response = await ScriptToolCall(call.Name, args, ct).ConfigureAwait(false);
        else if (call?.Name == "daw_state")
            response = await McpRpc("daw.state", args, ct).ConfigureAwait(false);
        else if (call?.Name == "daw_job")
            response = await McpRpc("daw.job", args, ct).ConfigureAwait(false);
        else if (call?.Name == "gas_watch")
            response = await WatchAsync(args, ct).ConfigureAwait(false);
        else if (call?.Name == "gas_script")
            response = await CompactScript(args, ct).ConfigureAwait(false);
        else if (call?.Name is { } name && name.StartsWith("gas_", StringComparison.Ordinal))
        {
            bool? confirmed = null;
            // Request state means this is the retry after an InputRequiredException. The call is
            // accepted only if the state matches, and it then counts as confirmed only when the
            // "confirm" answer is an object whose action is "accept". Any other or missing answer
            // yields the declined reply.
            if (call.RequestState is { } state)
            {
                if (!AcceptConfirmationState(name, args, state))
                    throw new McpException("The request state does not match this call, has expired or was already answered.");
                confirmed = call.InputResponses?.TryGetValue("confirm", out var answer) == true
                    && answer.RawValue is { ValueKind: JsonValueKind.Object } raw
                    && raw.TryGetProperty("action", out var action)
                    && action.GetString() == "accept";
            }

            if (confirmed == false)
            {
                response = new JsonObject
                {
                    ["result"] = new JsonObject { ["declined"] = true, ["note"] = "The user said no: nothing was changed." },
                };
            }
            else
            {
                // On a first call confirmed is null, so the handler receives false.
                response = await CompactCall(name, args, ct, canElicit, confirmed.GetValueOrDefault()).ConfigureAwait(false);
                // A ConfirmationNeeded error becomes an elicitation with an empty schema, so the
                // user only accepts or declines. Without elicitation support, the error is
                // returned unchanged.
                if (response["error"] is { } pending
                    && (pending["code"]?.GetValue<int>() ?? 0) == ConfirmationNeeded
                    && canElicit)
                {
                    throw new InputRequiredException(
                        new Dictionary<string, InputRequest>
                        {
                            ["confirm"] = InputRequest.ForElicitation(new ElicitRequestParams
                            {
                                Message = pending["message"]!.GetValue<string>(),
                                RequestedSchema = new ElicitRequestParams.RequestSchema
                                {
                                    Properties = new Dictionary<string, ElicitRequestParams.PrimitiveSchemaDefinition>(),
                                },
                            }),
                        },
                        NewConfirmationState(name, args));
                }
            }
        }
        else if (call?.Name is { } tool && tool.StartsWith("daw_", StringComparison.Ordinal))
        {
            // For example, "daw_track_add" becomes the method "track.add".
            var method = tool.Substring(4).Replace('_', '.');
            // The epoch must be an integer. It is taken out of args and sent separately as
            // "project".
            if (!((IDictionary<string, JsonNode?>)args).Remove("projectEpoch", out var epoch)
                || epoch is not JsonValue epochValue
                || !epochValue.TryGetValue<long>(out _))
                response = Error(null, -32602, "Read daw_state and supply its project.id as integer projectEpoch.");
            else if (!method.Contains('.') || method.StartsWith("daw.", StringComparison.Ordinal))
                response = Error(null, -32601, "Unknown or unavailable MCP tool.");
            else
                response = await McpRpc("daw.call", new JsonObject { ["name"] = method, ["args"] = args, ["project"] = epoch }, ct).ConfigureAwait(false);
        }
        else
        {
            response = Error(null, -32601, "Unknown or unavailable MCP tool.");
        }

        // Only a call that started a job and reports it as running is followed. The gas_job and
        // daw_job calls are never followed.
        if (call?.ProgressToken is { } progressToken
            && call.Name is not ("gas_job" or "daw_job")
            && response["result"] is JsonObject started
            && started["jobId"] is JsonValue
            && started["status"]?.GetValue<string>() == "running")
        {
            var jobId = started["jobId"]!.GetValue<string>();
            // If another call already follows this job, TryAdd fails and the plain "running"
            // response is returned. The finally block frees the entry even on cancellation or
            // failure.
            if (_followedJobs.TryAdd(jobId, 0))
            {
                try
                {
                    response = await FollowJob(server, progressToken, jobId, ct).ConfigureAwait(false);
                }
                finally
                {
                    _followedJobs.TryRemove(jobId, out _);
                }
            }
        }

        // Epoch-related errors get the current epoch attached, so the client can retry with the
        // right projectEpoch. Interlocked.Read gives an atomic 64-bit read.
        if (response["error"] is JsonObject failure && failure["code"]?.GetValue<int>() is -32602 or -32002)
        {
            var message = failure["message"]?.GetValue<string>();
            if (message != null && (message.Contains("projectEpoch", StringComparison.Ordinal) || message.Contains("Active project changed", StringComparison.Ordinal)))
                failure["data"] = new JsonObject { ["projectEpoch"] = Interlocked.Read(ref _epoch) };
        }

        // A finished job whose status is failed or cancelled counts as an error even though it
        // arrives as a result.
        var isError = response["error"] != null
            || response["result"] is JsonObject job
               && job["jobId"] != null
               && job["status"]?.GetValue<string>() is "failed" or "cancelled";

        // DeepClone is needed because a JsonNode can have only one parent, and these nodes still
        // belong to response.
        var payload = response["error"] == null
            ? new JsonObject { ["result"] = response["result"]?.DeepClone() }
            : new JsonObject { ["error"] = response["error"]!.DeepClone() };
        var text = payload.ToJsonString();
        // A chart is built only for a successful result when image was requested.
        var chart = wantImage && !isError ? SpectrumChart.FromResult(response["result"]) : null;
        var result = MakeMcpResult(payload, text, isError, chart);
        // The size check covers the whole serialized result, chart included. Anything over 520192
        // bytes is replaced by a -32005 error with no chart.
        if (JsonSerializer.SerializeToUtf8Bytes(result, McpJsonUtilities.DefaultOptions).Length > 520192)
        {
            isError = true;
            var tooLarge = new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = -32005,
                    ["message"] = "Result exceeds 512 KiB; request a smaller clip or note list.",
                },
            };
            text = tooLarge.ToJsonString();
            result = MakeMcpResult(tooLarge, text, isError, null);
        }
        return result;
    }

    internal static JsonNode ChannelStripMap(DawSession session, ulong id, ChannelStripModule module)
    {
        // "pre" selects section -2, and any other value selects -3, both reinterpreted as ulong.
        // For example, -2L becomes 18446744073709551614.
        var section = (ulong)(module.Section == "pre" ? -2L : -3L);
        JsonObject Param(string param)
        {
            var d = session.DeviceParameters(id, section).FirstOrDefault(p => p.Id == param);
            // An unknown parameter id gives a placeholder marked missing instead of throwing.
            if (d is null) return new JsonObject { ["id"] = param, ["missing"] = true };
            var m = new JsonObject
            {
                ["id"] = d.Id,
                ["name"] = d.Name,
                ["unit"] = d.Unit,
                ["min"] = d.Min,
                ["max"] = d.Max,
                ["default"] = d.DefaultValue,
                ["value"] = Math.Round(session.GetDeviceParam(id, section, param), 4),
                ["log"] = d.Logarithmic,
            };
            // Any kind other than Toggle, Enum or Integer is reported as continuous.
            m["kind"] = d.Kind switch
            {
                DeviceParamKind.Toggle => "toggle",
                DeviceParamKind.Enum => "enum",
                DeviceParamKind.Integer => "integer",
                _ => "continuous",
            };
            // Options is null when the parameter has no enum labels.
            m["options"] = d.EnumLabels.Count > 0 ? new JsonArray(d.EnumLabels.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()) : null;
            return m;
        }
        // "on" is null when the module has no on/off parameter. The values in params keep the
        // module's order.
        return new JsonObject
        {
            ["title"] = module.Title,
            ["section"] = module.Section,
            ["on"] = module.On is null ? null : Param(module.On),
            ["params"] = new JsonArray(module.Params.Select(p => (JsonNode)Param(p)).ToArray()),
        };
    }
}
