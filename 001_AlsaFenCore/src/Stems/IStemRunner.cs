namespace AlsaFen.Core.Stems;

/// <summary>The stem-rendering port the job queue holds: production implementations live in the native app;
/// tests supply a fake without ever loading a real .onnx file.</summary>
public interface IStemRunner
{
    /// <summary>Runs one job to completion. Cancellation is cooperative through <paramref name="cancel"/>.</summary>
    Task RunAsync(StemJob job, IProgress<double>? progress, CancellationToken cancel);
}
