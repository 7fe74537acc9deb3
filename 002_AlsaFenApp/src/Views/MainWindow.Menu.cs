/*
 * Weights transport kinds: 0–2 give 8, 3 gives 4, and any other kind gives 2.
 */
using Avalonia.Controls;
using Avalonia.Input;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    internal static double TransportWeight(int kind) =>
        kind switch { 0 or 1 or 2 => 8, 3 => 4, _ => 2 };
}
