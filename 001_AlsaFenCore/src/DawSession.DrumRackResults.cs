using AlsaFen.Core.Stems;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public sealed partial record DeconstructResult
    {
        private double _seconds = Seconds;
        private IReadOnlyList<string> _notes = Notes;
        private ulong? _chordsTrackId = ChordsTrackId;
        private string _progression = Progression;

        /// <summary>The length, in seconds.</summary>
        public double Seconds { get => _seconds; init => _seconds = value; }

        /// <summary>Notes gathered while deconstructing.</summary>
        public IReadOnlyList<string> Notes { get => _notes; init => _notes = value; }

        /// <summary>The chord track id, if one was made.</summary>
        public ulong? ChordsTrackId { get => _chordsTrackId; init => _chordsTrackId = value; }

        /// <summary>The chord progression, as text.</summary>
        public string Progression { get => _progression; init => _progression = value; }
    }

    /// <summary>One pad of the drum rack: its name, pitch, hit count and the file it sits on.</summary>
    public sealed record DrumPad(string Name, int Pitch, int Hits, string Path);

    /// <summary>
    /// The drum half of a deconstruction: the audio track and clip, the note
    /// track triggering the pads, and the pads themselves.
    /// </summary>
    /// <param name="TrackId">The audio track.</param>
    /// <param name="ClipId">The clip on it.</param>
    /// <param name="KickTrackId">The note track triggering the pads, or none.</param>
    /// <param name="KickClipId">The note clip on it, or none.</param>
    /// <param name="Pads">The pads.</param>
    /// <param name="Notes">Notes in the pattern.</param>
    /// <param name="FromStem">Whether the pads came from a separated stem.</param>
    /// <param name="Cached">Whether the result came from the cache.</param>
    /// <param name="Seconds">The length, in seconds.</param>
    /// <param name="KickNote">The note the kick is struck on.</param>
    public sealed record DrumRackResult(
        ulong TrackId,
        ulong ClipId,
        ulong? KickTrackId,
        ulong? KickClipId,
        IReadOnlyList<DrumPad> Pads,
        int Notes,
        bool FromStem,
        bool Cached,
        double Seconds,
        string KickNote);

    /// <summary>
    /// The drum kit analysis, the file for each kit piece, the kick fit and
    /// the note the kick sits on.
    /// </summary>
    internal sealed record DrumPlan(
        Stems.DrumKitAnalysis Analysis,
        Dictionary<Stems.DrumPiece, string> Files,
        KickFit? KickFit,
        string KickNote);

    private sealed partial class ExplainRun
    {
        /// <summary>
        /// Holds what one export run needs from start to finish: the session, output folder, export
        /// options, planned total, progress sink and cancellation token.
        /// </summary>
        private DawSession _session;
        private string _folder;
        private AudioExportOptions? _options;
        private int _total;
        private System.IProgress<double>? _progress;
        private System.Threading.CancellationToken _cancel;

        /// <summary>
        /// The constructor performs no checks; a null session or folder, or a total of zero or
        /// less, is stored as given.
        /// </summary>
        public ExplainRun(
            DawSession session, string folder, AudioExportOptions? options, int total, System.IProgress<double>? progress, System.Threading.CancellationToken cancel)
        {
            _session = session; _folder = folder; _options = options; _total = total;
            _progress = progress; _cancel = cancel;
            // The clock starts here, so elapsed time includes any setup done between construction
            // and the first export.
            Watch = System.Diagnostics.Stopwatch.StartNew();
        }

        /// <summary>
        /// Done starts at zero and only this class can change it; progress is expected to be
        /// reported against the total passed in.
        /// </summary>
        public int Done { get; private set; }
        /// <summary>
        /// The stopwatch is exposed rather than a plain elapsed value, so callers read live elapsed
        /// time while the run is still going.
        /// </summary>
        public System.Diagnostics.Stopwatch Watch { get; }
    }
}
