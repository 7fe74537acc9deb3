/*
 * Time and memory bounds for an FX worker; the default gives one minute to prepare and to idle,
 * and ten seconds per command.
 */
namespace AlsaFen.Core.Plugins;
public sealed record FxWorkerLimits(
    TimeSpan PreparationTimeout, TimeSpan CommandTimeout,
    TimeSpan IdleTimeout, long MaxWorkingSetBytes = 2147483648L)
{
    public static FxWorkerLimits Default { get; } = new(
        TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(1));
    internal void Validate()
    {
        // Timeouts must be positive, but a working-set bound of zero passes.
        if (PreparationTimeout <= TimeSpan.Zero || CommandTimeout <= TimeSpan.Zero ||
            IdleTimeout <= TimeSpan.Zero || MaxWorkingSetBytes < 0)
            throw new ArgumentException("Invalid FX worker limits.");
    }
}
