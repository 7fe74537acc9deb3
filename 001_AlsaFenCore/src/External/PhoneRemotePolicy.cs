/*
 * Decides which registered commands a phone remote may run. A name must be in a fixed,
 * case-sensitive allow list, be registered with AllowInScripts set, and not be asynchronous. A
 * subset of the allowed names is flagged as acting on the selected track.
 */
using System.Collections.Generic;
using AlsaFen.Core.Commands;
namespace AlsaFen.Core.External;
public static class PhoneRemotePolicy
{
    static readonly HashSet<string> Allowed=new(["transport.play","transport.stop","transport.continue","transport.togglePlay","transport.toggleRecord","transport.locate","transport.tapTempo","transport.state","song.toggleLoop","song.info","metronome.toggle","metronome.setCountIn","edit.undo","edit.redo","track.toggleArmSelected","marker.list","marker.locate","project.workTime",
        "transport.auditionTransitions","transport.auditionNext","transport.auditionPrevious","transport.auditionReplay","transport.auditionStop","marker.setTransitionState",
        "device.setXy","device.xyPads","track.setVolume","track.setPan","track.setMute","track.setSolo","channel.setParam","channel.setBypass"],System.StringComparer.Ordinal);
    static readonly HashSet<string> SelectedTrack=new(["device.setXy","device.xyPads","track.setVolume","track.setPan","track.setMute","track.setSolo","channel.setParam","channel.setBypass"],System.StringComparer.Ordinal);
    public static bool RequiresSelectedTrack(string name)=>SelectedTrack.Contains(name);
    public static IReadOnlyCollection<string> Commands=>Allowed;
    /// <summary>
    /// A name that is missing from the registry fails the pattern match and is refused.
    /// </summary>
    public static bool Allows(CommandRegistry registry,string name)=>Allowed.Contains(name)&&registry.Find(name) is {AllowInScripts:true}&&!registry.IsAsync(name);
}
