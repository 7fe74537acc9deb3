namespace AlsaFen.Core.Plugins;
/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch it.
/// </summary>
public sealed class FxWorkerException : InvalidOperationException
{ public string Stage { get; } }
