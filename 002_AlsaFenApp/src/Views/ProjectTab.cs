using System;
using System.ComponentModel;
using Avalonia.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// One open project: its tab item, its <see cref="MainWindow"/> view, view model and root control.
/// </summary>
public sealed class ProjectTab
{
    public ProjectTab(MainWindow view, MainViewModel viewModel, TabItem item, Control root)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each tab gets a fresh id even
        // when the same project is opened twice.
        Id = Guid.NewGuid().ToString("N");
        View = view;
        ViewModel = viewModel;
        Item = item;
        Root = root;
    }

    public string Id { get; }

    public MainWindow View { get; }

    public MainViewModel ViewModel { get; }

    internal TabItem Item { get; }

    public Control Root { get; }

    /// <summary>
    /// Kept so the same delegate can later be unsubscribed from the view model's PropertyChanged.
    /// </summary>
    internal PropertyChangedEventHandler? TitleHandler { get; set; }

    internal bool Hovered { get; set; }
}
