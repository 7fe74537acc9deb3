using System.Collections.Concurrent;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// Runs the FX worker's request loop and all of its continuations on the one thread that created
/// the engine and the plug-in editor: plug-ins expect their UI and most calls on that thread.
/// </summary>
internal sealed class AudioRenderContext : SynchronizationContext, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    private int _thread;

    public override void Post(SendOrPostCallback d, object? state)
    {
        // A continuation arriving after the loop ended runs where it is, rather than being lost.
        try { _queue.Add((d, state)); }
        catch (InvalidOperationException) { d(state); }
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Environment.CurrentManagedThreadId == _thread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? failure = null;
        Post(_ => { try { d(state); } catch (Exception e) { failure = e; } finally { done.Set(); } }, null);
        done.Wait();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="work"/> to completion, pumping its continuations on this thread.</summary>
    public void Run(Func<Task> work)
    {
        var previous = Current;
        _thread = Environment.CurrentManagedThreadId;
        SetSynchronizationContext(this);
        try
        {
            var task = work();
            task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally { SetSynchronizationContext(previous); }
    }

    public void Dispose() => _queue.Dispose();
}
