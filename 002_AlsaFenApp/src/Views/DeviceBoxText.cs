using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// How the device panels read a parameter's current setting: as the text the parameter shows
/// ("On", "Steps", "WT File"…) or as a switch.
/// </summary>
internal static class DeviceBoxText
{
    /// <summary>The shown text of the parameter's value; empty when the device lacks it.</summary>
    public static string Text(this DeviceBoxViewModel box, string id) =>
        box.Param(id) is { } p ? p.Format(p.Value) : "";

    /// <summary>The same as <see cref="Text"/>, under the name some panels use.</summary>
    public static string GetText(this DeviceBoxViewModel box, string id) => box.Text(id);

    /// <summary>Whether the switch parameter is on (0.5 or more); false when the device lacks it.</summary>
    public static bool Toggle(this DeviceBoxViewModel box, string id) => box.Param(id) is { Value: >= 0.5 };
}
