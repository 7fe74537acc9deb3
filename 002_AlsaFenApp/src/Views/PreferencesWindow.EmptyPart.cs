using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
}
