namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Auto-Name by Content, as the track menus call it: the view model's own AutoNameTrackAsync
    /// (embeddings first, then a forced track.autoName, with a note when the content gives no role).
    /// </summary>
    public Task AutoNameTrackByContentAsync(ulong trackId) => AutoNameTrackAsync(trackId);
}
