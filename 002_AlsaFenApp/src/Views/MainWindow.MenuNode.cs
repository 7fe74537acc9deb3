using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    // Menu tree model: label + a command id, an action or a submenu.
    private sealed record MenuNode(string Header, string? CommandId, Action? Action, MenuNode[]? Children = null);
}
