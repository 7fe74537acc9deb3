/*
 * Throttles autosave attempts and decides, per attempt, whether plugin state should also be
 * captured, using a time value the caller supplies. `TryBegin` gates an attempt. `Complete`
 * records a plugin capture only when the caller reports one happened. `Reset` clears both clocks,
 * so the next `TryBegin` succeeds and requests a capture.
 */
using System;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Infrastructure;

public sealed class AutosaveSchedule
{
    private TimeSpan? _lastAttempt;
    private TimeSpan? _lastPluginCapture;

    public void Reset()
    {
        _lastAttempt = _lastPluginCapture = null;
    }

    public bool TryBegin(TimeSpan now, RecoveryPreferences preferences, out bool capturePlugins)
    {
        capturePlugins = false;
        // The interval is clamped to 1–60 s. For example, `AutosaveSeconds` of 0 becomes 1 s, and
        // an attempt within that window of the last one is refused.
        if (_lastAttempt is { } last &&
            now - last < TimeSpan.FromSeconds(Math.Clamp(preferences.AutosaveSeconds, 1, 60)))
        {
            return false;
        }

        _lastAttempt = now;
        capturePlugins = _lastPluginCapture is not { } captured ||
                         now - captured >= TimeSpan.FromSeconds(Math.Clamp(preferences.PluginStateSeconds, 1, 300));
        return true;
    }

    public void Complete(TimeSpan now, bool capturedPlugins)
    {
        // A capture that was requested but not done leaves the old time in place, so the next
        // attempt asks for one again.
        if (capturedPlugins) _lastPluginCapture = now;
    }
}
