using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Auto-Name by Content: names and colours the track by what it holds, even when the user
    /// named it. The embeddings of its samples are computed first, so the name can go by the
    /// sound; the rename itself is one undoable command.
    /// </summary>
    public async Task AutoNameTrackByContentAsync(ulong trackId)
    {
        await Session.PrepareAutoNameAsync([trackId], onlyUnnamed: false);
        Execute("track.autoName", new JsonObject { ["trackId"] = trackId, ["force"] = true });
    }
}
