/*
 * Registers the Mastering Assistant commands. An async command validates the character and
 * delivery target, runs the assistant on the session and reports loudness before and after, the
 * target and the EQ moves. Two plain commands bypass or remove the rack. The async command is kept
 * out of scripts and filed under the Mix category.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Mastering;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    private static void RegisterMasteringAssistant(CommandRegistry r, DawSession s)
    {
        r.RegisterAsync(new CommandInfo("master.assistant", "Mastering Assistant",
            "Render and analyse the arrangement, then build a Mastering Assistant rack on the master "
            + "(Mastering EQ, Linear-Phase Multiband, Stereo Imager, Maximizer, Loudness Meter) for the "
            + "character and the delivery target; the loudness is refined on renders. One Undo step.",
            [Param("character", CommandParamType.String, "clean, warm, punch or open (default clean).", false),
             Param("target", CommandParamType.String,
                "streaming (−14 LUFS), apple (−16), loud (−9), club (−6), or reference — the loudness and "
                + "true peak of the reference loaded in a Loudness Meter (several averaged); default streaming.", false),
             Param("eqAmount", CommandParamType.Number, "How far the EQ corrects the tonal balance, 0…1 (default 0.6).", false)],
            "{ before: { lufs, truePeak, lra }, after: { lufs, truePeak, lra }, eq: [ { region, gainDb } ], rackId, target: { name, lufs, truePeak } }", false)
            { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                string characterName = a.Has("character") ? a.String("character") : "clean";
                // Character defaults to "clean", and the match is exact and case-sensitive, so
                // "Warm" throws.
                MasteringCharacter character = characterName switch
                {
                    "clean" => MasteringCharacter.Clean, "warm" => MasteringCharacter.Warm,
                    "punch" => MasteringCharacter.Punch, "open" => MasteringCharacter.Open,
                    _ => throw new ArgumentException($"Unknown character '{characterName}': clean, warm, punch or open.")
                };
                string name = a.Has("target") ? a.String("target") : "streaming";
                // Only "reference" asks the session for a reference target, and it throws when
                // none is loaded. For every other name, reference stays null.
                Model.LoudnessMeterLayout.Target? reference = name == "reference"
                    ? s.MasteringReferenceTarget()
                        ?? throw new ArgumentException("Load a reference track into a Loudness Meter of the project first.")
                    : null;
                // Choice is the name's index in MasteringTargetNames, or -1 when a reference is
                // used. For an unknown name such as "radio", IndexOf gives -1 and the next check
                // throws.
                int choice = reference == null ? Array.IndexOf(MasteringTargetNames, name) : -1;
                if (reference == null && choice < 0)
                    throw new ArgumentException($"Unknown target '{name}': streaming, apple, loud, club or reference.");
                // With a reference, TargetChoices is not consulted: 0 is passed and the reference
                // goes in as custom. EqAmount defaults to 0.6.
                MasteringResult result = await s.RunMasteringAssistantAsync(character,
                    choice >= 0 ? MasteringPlan.TargetChoices[choice] : 0,
                    a.OptionalNumber("eqAmount") ?? 0.6, custom: reference);
                // Before and after go through MetricsJson, and each EQ move's DeltaDb is reported
                // under the key gainDb.
                return new JsonObject
                {
                    ["before"] = MetricsJson(result.Before),
                    ["after"] = MetricsJson(result.After),
                    ["rackId"] = result.RackId,
                    ["target"] = new JsonObject { ["name"] = result.Plan.Target.Name, ["lufs"] = result.Plan.Target.Lufs, ["truePeak"] = result.Plan.Target.TruePeak },
                    ["eq"] = new JsonArray(result.Plan.EqMoves.Select(m => (JsonNode)new JsonObject { ["region"] = m.Region, ["gainDb"] = m.DeltaDb }).ToArray())
                };
            });

        // The bypass flag is required, and true turns the rack off so the unmastered mix is heard.
        r.Register(new CommandInfo("master.assistantBypass", "Compare Mastering",
            "Turn the Mastering Assistant rack off to hear the unmastered mix, or on again.",
            [Param("bypass", CommandParamType.Boolean, "Off (true) or on.", true)], "null", true),
            a => { s.SetMasteringBypass(a.Boolean("bypass")); return null; });

        // Takes no arguments and leaves the removal to the session.
        r.Register(new CommandInfo("master.assistantRemove", "Remove Mastering",
            "Delete the Mastering Assistant rack from the master.", [], "null", true),
            _ => { s.RemoveMastering(); return null; });
    }
}
