/*
 * Describes a command's name, parameters, result and undo support, plus init-only settings for
 * scripts, action macros, category and shortcut.
 */
namespace AlsaFen.Core.Commands;

public sealed partial record CommandParameter(string Name, CommandParamType Type, string Description, bool Required = true);

public sealed partial record CommandInfo(
    string Name,
    string Title,
    string Description,
    IReadOnlyList<CommandParameter> Parameters,
    string Result = "null",
    bool Undoable = true)
{
    public string Id => Name;
    public bool AllowInScripts { get; init; } = true;
    /// <summary>
    /// Both macro flags default to false, while AllowInScripts defaults to true.
    /// </summary>
    public bool AllowAsyncInActionMacros { get; init; }
    public bool AllowSyncInActionMacros { get; init; }
    public ActionMacroBoundary MacroBoundary { get; init; }
    public string? Category { get; init; }
    public string? DefaultShortcut { get; init; }
}
