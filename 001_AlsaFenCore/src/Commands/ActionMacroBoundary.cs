namespace AlsaFen.Core.Commands;

/// <summary>
/// Where an operation stands towards an action macro's run: most operations are plain steps,
/// a few open a dialog or switch the project the later steps work on.
/// </summary>
public enum ActionMacroBoundary
{
    /// <summary>An ordinary step inside the current project.</summary>
    None,
    /// <summary>Asks the user for a path (dialog.openFile, dialog.saveFile, dialog.selectFolder).</summary>
    Dialog,
    /// <summary>Creates, opens or activates a project tab; later steps work on that project.</summary>
    Project,
}
