/*
 * Plain settable properties that persist a loop's on/off state, its start and end positions, and
 * its skip and punch-in/punch-out flags.
 */
namespace AlsaFen.Core.Persistence;

public sealed class LoopDto
{
    public bool   Enabled  { get; set; }
    public double Start    { get; set; }
    public double End      { get; set; }
    public bool   Skip     { get; set; }
    public bool   PunchIn  { get; set; }
    public bool   PunchOut { get; set; }
}
