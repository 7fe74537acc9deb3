namespace AlsaFen.App.Views;

/// <summary>
/// A window of the application rather than of one project (licence, start screen, updates, crash
/// report, what's new): it stays open when the project tab changes.
/// </summary>
public interface IApplicationWindow
{
}
