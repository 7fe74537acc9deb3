namespace AlsaFen.Core.Plugins;
/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch it.
/// </summary>
public sealed class FxWorkerException : InvalidOperationException
{ public string Stage { get; }
  /// <summary>A failure of the worker at <paramref name="stage"/> (the request kind, or live/close).</summary>
  public FxWorkerException(string stage, string message, Exception? inner = null) : base(message, inner) => Stage = stage; }
