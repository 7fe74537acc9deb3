using Avalonia.Markup.Xaml.MarkupExtensions;

namespace AlsaFen.App.Views;

/// <summary>
/// The theme brushes the patch editor paints with, as dynamic resources so they follow a theme
/// change while the editor is open.
/// </summary>
internal static class ModularTheme
{
    public const string DeviceChain = "Nd.Brush.DeviceChain";
    public const string DeviceSurface = "Nd.Brush.DeviceSurface";
    public const string DeviceText = "Nd.Brush.DeviceText";
    public const string ControlFrame = "Nd.Brush.ControlFrame";
    public const string ControlOn = "Nd.Brush.ControlOn";
    public const string ControlTextBack = "Nd.Brush.ControlBg";
    public const string TextDim = "Nd.Brush.TextDim";
    public const string Automation = "Nd.Brush.Automation";

    /// <summary>A binding to the theme resource <paramref name="key"/>.</summary>
    public static DynamicResourceExtension Dyn(string key) => new(key);
}
