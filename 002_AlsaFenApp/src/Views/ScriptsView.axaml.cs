using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>Scripts bay. Left rail = local .js gallery, right pane = editor, tabbed with the incoming scripts,
/// the console and the command reference. Scripts sent from other DAWs arrive in the Incoming tab (review + approve).
/// Pure UI: logic lives in <see cref="ScriptsViewModel"/>.</summary>
public sealed partial class ScriptsView : UserControl
{
    // Bound no-arg buttons: clicks route here and on to the view model.
    public ScriptsView()
    {
        InitializeComponent();
        // Wired after InitializeComponent, which creates the named buttons these handlers attach
        // to.
        RunScriptButton.Click += (_, _) => Model?.Run();
        SaveScriptButton.Click += (_, _) => Model?.SaveAndRun();
        StopScriptButton.Click += (_, _) => Model?.Stop();
        ClearScriptLogButton.Click += (_, _) => Model?.ClearLog();
        PreviousScriptButton.Click += (_, _) => Model?.Previous();
        NextScriptButton.Click += (_, _) => Model?.Next();

        // The buttons are also disabled without a selection; the view model still decides what an
        // empty selection does.
        ApproveIncomingButton.Click += (_, _) => Model?.ApproveIncoming();
        RevokeIncomingButton.Click += (_, _) => Model?.RevokeIncoming();
        RemoveIncomingButton.Click += (_, _) => Model?.RemoveIncoming();
    }

    /// <summary>
    /// Resolved on every click rather than cached, so a DataContext swapped after construction is
    /// still honoured; while it is not a ScriptsViewModel each click does nothing.
    /// </summary>
    private ScriptsViewModel? Model => DataContext as ScriptsViewModel;
}
