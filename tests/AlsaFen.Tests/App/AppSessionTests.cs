/*
 * Checks that a session built with automatic controller assignment off leaves controller
 * auto-detection off, and that turning it on enables it.
 */
using AlsaFen.Core;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class AppSessionTests
{
    [Fact]
    public void AppSessionLeavesControllersAloneWhenAutoAssignIsOff()
    {
        using var manual = new DawSession(new AudioEngine(), autoAssignControllers: false);
        Assert.False(manual.Controllers.AutoDetect);
        using var auto = new DawSession(new AudioEngine(), autoAssignControllers: true);
        Assert.True(auto.Controllers.AutoDetect);
    }
}
