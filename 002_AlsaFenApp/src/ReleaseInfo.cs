using System.Reflection;

namespace AlsaFen.App;

/// <summary>
/// Public build identity compiled into the app. Assembly metadata avoids a
/// runtime lookup of project files outside the release bundle.
/// </summary>
public static class ReleaseInfo
{
    public static string Copyright => typeof(ReleaseInfo).Assembly
        .GetCustomAttribute<AssemblyCopyrightAttribute>()!
        .Copyright;

    public static string Version => typeof(ReleaseInfo).Assembly
        .GetName()
        .Version!
        .ToString(3);

    public static bool IsBeta => typeof(ReleaseInfo).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "ReleaseChannel" && a.Value == "Beta");

    /// <summary>
    /// Beta builds read as "1.4.2 Beta"; other channels show the bare version.
    /// </summary>
    public static string DisplayVersion => Version + (IsBeta ? " Beta" : "");
}
