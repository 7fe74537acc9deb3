using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>One query that says, for every interface channel, what it carries and what
    /// reads it: the outputs the project's devices write, the inputs they read, and the
    /// voltage there now.</summary>
    private static void RegisterCvRoutes(CommandRegistry r, DawSession s)
    {
        // Lists only channels that some device writes or reads; an unused channel is left out even
        // when it has a voltage.
        r.Register(new("cv.routes", "CV Routes",
                "Every interface output the project's devices write (CV, gates, clocks, external "
                + "sends) and every input they read, with the devices and the voltage there now. "
                + "shared: two or more devices add up on one output; overMix: outputs 1–2 also carry "
                + "the master mix.",
            Array.Empty<CommandParameter>(),
            "{ outputs: [{ channel, volts, shared, overMix, uses: [{ trackId, track, deviceId, device, role }] }], inputs: [...] }"),
            a => CvRoutes(s, a));
    }
}
