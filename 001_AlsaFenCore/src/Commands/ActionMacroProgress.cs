// Progress information for a step executed by an action macro
namespace AlsaFen.Core.Commands;

/// <summary>
/// Step is 1-based within Total steps of the macro.
/// </summary>
public sealed record ActionMacroProgress(int Step, int Total, string OperationId, bool Asynchronous);
