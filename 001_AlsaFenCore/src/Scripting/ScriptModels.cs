/*
 * Plain result types for script files, runs and log entries.
 */
namespace AlsaFen.Core.Scripting;

public sealed record ScriptFile(string Name, bool Running, string Error);
public sealed record ScriptRunResult(bool Success, string? Error = null);
public sealed record ScriptLog(DateTime Time, string Script, string Level, string Message);
