using AlsaFen.Core.KeyStep;
using Xunit;

namespace AlsaFen.Tests.Core.KeyStep;

public sealed class KeyStepParametersTests
{
    /// <summary>Aftertouch sensitivity is a few levels (the device window draws one cell of bars per
    /// level), and the simulator's full-scale default reads back as the top one.</summary>
    [Fact]
    public void AftertouchSensitivityIsAFewLevels()
    {
        var sensitivity = KeyStepParameters.FindGlobal("controls.aftertouchSensitivity")!;
        Assert.False(sensitivity.Raw);
        Assert.Equal(["Low", "Medium", "High"], sensitivity.Options!);
        Assert.Equal(2, sensitivity.FromWire(0x7FFF));
        Assert.Equal(0x7FFF, sensitivity.ToWire(2));
    }
}
