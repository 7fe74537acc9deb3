/*
 * Declares one interface with a single read-only IsBusy flag for implementers to expose.
 */
namespace AlsaFen.App.Views;

public interface IBusyWindow
{
    bool IsBusy { get; }
}
