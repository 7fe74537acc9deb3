using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer
{
    /// <summary>Small helpers the compact tools share.</summary>
    private sealed partial class CompactTools
    {
        /// <summary>The list under <paramref name="key"/> of a command's answer, detached from it.</summary>
        private JsonArray OpItems(string command, string key, JsonObject? args)
        {
            JsonNode answer = Op(command, args);
            JsonNode? list = answer is JsonArray direct ? direct : answer[key];
            return list is JsonArray items ? items.DeepClone().AsArray() : throw new CommandException(ToolName, $"{command} gave no {key}.");
        }

        /// <summary>Runs one remote command inside the tool's unit of work.</summary>
        private JsonNode ApplyRemote(string name, JsonObject args) => Op(name, args);
    }

    /// <summary>Beat arithmetic of the compact tools.</summary>
    private static class Geometry
    {
        /// <summary>Positions closer than this are the same position.</summary>
        private const double Epsilon = 1e-6;

        public static bool Near(double a, double b) => Math.Abs(a - b) < Epsilon;

        /// <summary>The multiple of <paramref name="step"/> nearest to <paramref name="value"/>.</summary>
        public static double Quantize(double value, double step) =>
            step > 0 ? Math.Round(value / step, MidpointRounding.AwayFromZero) * step : value;
    }
}
