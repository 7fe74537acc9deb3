/*
 * Builds a menu entry whose header, optional check icon and click behaviour all come from the
 * caller's arguments.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen;
using AlsaFen.App.Controls;
using AlsaFen.Core;

namespace AlsaFen.App.Views
{
    public partial class DetailView : UserControl
    {
        internal static MenuItem MenuItem(string header, bool check, Action action)
        {
            // When check is false, Icon stays null, so the entry shows no mark.
            var item = new MenuItem { Header = header, Icon = check ? Icons.Check() : null };
            // Sender and event arguments are ignored; the supplied action runs on every click.
            item.Click += (_, _) => action();
            return item;
        }
    }
}
