/*
 * Registers the plug-in diagnostic commands, all with AllowInScripts set to false, so scripts
 * cannot run any of them. The async commands await a session or engine check and serialize the
 * returned object with JsonSerializerOptions.Web. The synchronous ones serialize stored results,
 * clear cached checks, cancel a pending runtime check, or clear failures and retry missing
 * devices.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // --- Plug-in load check ------------------------------------------------

    static void RegisterPluginValidation(CommandRegistry r, DawSession s)
    {
        // The cast to JsonNode? gives the async lambda the return type that RegisterAsync expects.
        // The handler applies a default of 3 when seconds is missing and passes any given value on
        // without checking it against the stated 0.1–10 range.
        r.RegisterAsync(
            new(
                "plugin.checkFxProxy",
                "Check Native FX Proxy",
                "Tests bounded parent audio queues and isolated FX processing in a separate diagnostic graph; does not enable live project isolation.",
                [
                    Param("typeId", CommandParamType.String, "External audio FX typeId."),
                    Param(
                        "seconds",
                        CommandParamType.Number,
                        "Audio duration0.1–10 seconds; default3.",
                        false
                    ),
                ],
                "null"
            , Undoable: false)
            {
                AllowInScripts = false,
            },
            async a =>
                (JsonNode?)
                JsonSerializer.SerializeToNode(
                    await s.CheckFxProxyAsync(a.String("typeId"), a.Number("seconds", 3)),
                    JsonSerializerOptions.Web
                )
        );
        // Built the same way as the proxy check but awaits CheckFxRuntimeAsync. Its result object
        // is serialized whole, so the JSON fields follow that object's properties, named by the
        // Web options.
        r.RegisterAsync(
            new(
                "plugin.checkRuntime",
                "Check Sustained FX Processing",
                "Repeated block processing and state roundtrip in a persistent child, without loading the tested FX into the live engine.",
                [
                    Param("typeId", CommandParamType.String, "External audio FX type ID."),
                    Param(
                        "seconds",
                        CommandParamType.Number,
                        "Audio duration0.1–10 seconds (default3).",
                        false
                    ),
                ],
                "{typeId,ok,stage,error,seconds,blocks,sampleRate,checkedAt}"
            , Undoable: false)
            {
                AllowInScripts = false,
            },
            async a =>
                (JsonNode?)
                JsonSerializer.SerializeToNode(
                    await s.CheckFxRuntimeAsync(a.String("typeId"), a.Number("seconds", 3)),
                    JsonSerializerOptions.Web
                )
        );
        // Cancellation takes no arguments and acts on whatever runtime check the session is
        // tracking. It returns null.
        r.Register(
            new(
                "plugin.cancelRuntimeCheck",
                "Stop FX Runtime Check",
                "Terminate this session's pending runtime check.",
                [],
                "null"
            )
            {
                AllowInScripts = false,
            },
            _ =>
            {
                // Called synchronously, so the handler returns as soon as the session has been
                // told to cancel.
                s.CancelFxRuntimeCheck();
                return null;
            }
        );
        // Returns the session's FxRuntimeResults exactly as stored, with no filtering or sorting
        // here.
        r.Register(
            new(
                "plugin.runtimeCheckResults",
                "FX Runtime Check Results",
                "Recent diagnostic results; separate from load preflight and its cache.",
                [],
                "null"
            )
            {
                AllowInScripts = false,
            },
            _ =>
                JsonSerializer.SerializeToNode(s.FxRuntimeResults, JsonSerializerOptions.Web)
        );
        // The fresh flag defaults to false, so a plain call may return a cached result instead of
        // running the check again.
        r.RegisterAsync(
            new(
                "plugin.validate",
                "Check Plug-in Loading",
                "Check creation, preparation, render and state in a separate process before loading into the DAW.",
                [
                    Param("typeId", CommandParamType.String, "Plug-in type ID."),
                    Param("fresh", CommandParamType.Boolean, "Repeat a cached check.", false),
                ],
                "{typeId,ok,stage,error,cached,checkedAt}"
            , Undoable: false)
            {
                AllowInScripts = false,
            },
            async a =>
            {
                // The engine's current sample rate is read once and passed in, so the check runs
                // at the rate the engine had when the command arrived.
                var rate = s.Engine.SampleRate;
                return (JsonNode?)
                    JsonSerializer.SerializeToNode(
                        await s.Engine.PluginValidation.ValidateAsync(
                            a.String("typeId"),
                            rate,
                            a.Boolean("fresh", false)
                        ),
                        JsonSerializerOptions.Web
                    );
            }
        );
        // Reads the engine's validation results, the store that clearValidation and retryMissing
        // clear from, and never starts a check itself.
        r.Register(
            new(
                "plugin.validationResults",
                "Plug-in Load Check Results",
                "Recent successful and blocked load checks; not a guarantee of runtime crash isolation.",
                [],
                "[{typeId,ok,stage,error,checkedAt}]"
            )
            {
                AllowInScripts = false,
            },
            _ =>
                JsonSerializer.SerializeToNode(
                    s.Engine.PluginValidation.Results,
                    JsonSerializerOptions.Web
                )
        );
        r.Register(
            new(
                "plugin.clearValidation",
                "Clear Plug-in Load Checks",
                "Clear a cached check, or all checks, so the next load is checked again.",
                [Param("typeId", CommandParamType.String, "Omit to clear all.", false)],
                "null"
            )
            {
                AllowInScripts = false,
            },
            a =>
            {
                // An omitted typeId reaches Clear as an empty string, which is the case the
                // parameter description calls clearing all checks.
                s.Engine.PluginValidation.Clear(a.String("typeId", ""));
                return null;
            }
        );
        r.Register(
            new(
                "plugin.retryMissing",
                "Retry Missing Plug-ins",
                "Clear failed load checks and retry missing project devices safely.",
                [],
                "null"
            )
            {
                AllowInScripts = false,
            },
            _ =>
            {
                // Failed checks are cleared before the retry, so the missing devices are loaded
                // again without the earlier failed results still cached.
                s.Engine.PluginValidation.ClearFailures();
                s.RetryMissingDevices();
                return null;
            }
        );
    }
}
