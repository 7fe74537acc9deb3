using System.Text.Json.Nodes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    /// <summary>The clip a clip menu acts on: its window, project, track and clip.</summary>
    private sealed partial class ClipMenuActions
    {
        public required MainWindow owner;
        public required MainViewModel vm;
        public required TrackViewModel track;
        public required ClipModel clip;

        /// <summary>The clip as an audio clip (its fades); only set for audio clips.</summary>
        private AudioClipModel audioMode => (AudioClipModel)clip;

        /// <summary>The track and clip ids a clip command takes.</summary>
        internal JsonObject ClipArgs() => new() { ["trackId"] = track.Id, ["clipId"] = clip.Id };
    }
}
