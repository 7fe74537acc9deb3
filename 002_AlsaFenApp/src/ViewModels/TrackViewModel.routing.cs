/*
 * Sends commands that set send levels, output routing and the pre/post fader tap, and builds the
 * list of output destinations. The output values in that list are "master", a group id, or "none".
 * Volume-like changes also report the touched target to the owner.
 */
using AlsaFen.Core.Model;
using System.Globalization;

namespace AlsaFen.App.ViewModels;

public sealed partial class TrackViewModel
{
    public void SetSend(ulong returnId, double db)
    {
        _owner.Execute("track.setSend", new System.Text.Json.Nodes.JsonObject
        {
            ["trackId"] = Id, ["returnId"] = returnId, ["db"] = db
        });
        // Records the send as touched so it can be listed among TouchedChoices.
        _owner.NoteTouched(Id, AutomationTarget.Send(returnId));
    }

    public void SetOutput(string output) => _owner.Execute("track.setOutput",
        new System.Text.Json.Nodes.JsonObject { ["trackId"] = Id, ["output"] = output });

    public void TogglePreFader() => _owner.Execute("track.setPreFader",
        new System.Text.Json.Nodes.JsonObject { ["trackId"] = Id, ["preFader"] = !PreFader });

    /// <summary>Master, every group that would not cycle, plus "Sends Only".</summary>
    public IReadOnlyList<(string Label, string Value, bool On)> OutputChoices()
    {
        // Return tracks get only Master and Sends Only. A group is skipped when this track is
        // within it.
        var list = new List<(string, string, bool)> { ("Master", "master", Output == 0) };
        if (!IsReturn)
            foreach (var g in _owner.Session.Project.Tracks)
                if (g.IsGroup && !_owner.Session.Project.IsWithin(g, Id))
                    list.Add((g.Name, g.Id.ToString(CultureInfo.InvariantCulture),
                              Output == g.Id));
        // ulong.MaxValue in Output means sends only.
        list.Add(("Sends Only", "none", Output == ulong.MaxValue));
        return list;
    }
}
