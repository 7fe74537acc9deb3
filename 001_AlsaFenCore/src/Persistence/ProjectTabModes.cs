namespace AlsaFen.Core.Persistence;

/// <summary>The stored values of <see cref="AppSettings.ProjectTabs"/>: "auto" shows the open-projects
/// row only with two or more projects, "always" shows it with the project window.</summary>
public static class ProjectTabModes
{
    /// <summary>The row shows with the project window, whatever the number of projects.</summary>
    public const string ShowWithProjectWindow = "always";
}
