/*
 * Defines three dialog kinds and an async interface that returns a nullable string for each
 * request.
 */
namespace AlsaFen.App.Infrastructure;

internal enum ActionMacroDialogType
{
    OpenFile,
    SaveFile,
    Folder
}

internal interface IActionMacroDialogs
{
    Task<string?> ShowAsync(ActionMacroDialogRequest request);
}
