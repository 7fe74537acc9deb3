using AlsaFen.Core.Model;

namespace AlsaFen.Core.Interchange;

/// <summary>Import lossiness summary.</summary>
public sealed record ImportReport(
    string Source,
    string Creator,
    int Tracks,
    int Clips,
    int Notes,
    IReadOnlyList<string> MissingFiles,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True when every referenced item mapped cleanly.</summary>
    public bool Clean => MissingFiles.Count == 0 && Warnings.Count == 0;
}

/// <summary>Result of importing an external DAW project.</summary>
public sealed record ImportResult(Project Project, ImportReport Report, string Name);

/// <summary>Thrown when an imported project is structurally invalid.</summary>
public sealed class AbletonImportException : InvalidOperationException
{
    /// <summary>
    /// Passing null for inner is allowed and leaves InnerException null, so a structural failure
    /// found during import can be reported on its own or wrap the exception that exposed it.
    /// </summary>
    public AbletonImportException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
