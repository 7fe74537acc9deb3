/*
 * Builds right-aligned dialog button rows and sizes list windows from their row count, capped at a
 * share of the owner's screen height. Height comes from the window's screen, else the primary
 * screen, else a fixed fallback.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AlsaFen.App.Views
{
    public static class DialogLayout
    {
        public const double ButtonMinWidth = 80;
        public const double ButtonSpacing = 8;
        public const double ScreenShare = 0.8;
        public const double FallbackWorkingHeight = 900;

        public static StackPanel ButtonRow(params Button[] buttons)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = ButtonSpacing,
                HorizontalAlignment = HorizontalAlignment.Right,
            };

            foreach (var button in buttons)
            {
                // A larger MinWidth already set on the button is kept.
                button.MinWidth = Math.Max(button.MinWidth, ButtonMinWidth);
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                row.Children.Add(button);
            }

            return row;
        }

        public static double ListWindowHeight(
            Window owner,
            double chrome,
            int rows,
            double rowStep,
            double minHeight)
        {
            // A negative row count adds nothing, leaving only the chrome height.
            var desired = chrome + Math.Max(0, rows) * rowStep;
            // Raising the cap to minHeight keeps Math.Clamp from throwing when min would exceed
            // max; e.g. a 1080 working height gives a cap of 864.
            var maxHeight = Math.Max(minHeight, WorkingHeight(owner) * ScreenShare);
            return Math.Clamp(Math.Ceiling(desired), minHeight, maxHeight);
        }

        public static double WorkingHeight(Window owner)
        {
            var screens = owner?.Screens;
            if (screens is not null)
            {
                var host = screens.ScreenFromWindow(owner) ?? screens.Primary;
                if (host is not null)
                {
                    var working = host.WorkingArea.Height;
                    // The floor keeps the division below from dividing by zero.
                    var scale = Math.Max(host.Scaling, 0.01);
                    if (working > 0)
                    {
                        // Pixels become layout units, e.g. 2160 / 2 = 1080.
                        return working / scale;
                    }
                }
            }
            return FallbackWorkingHeight;
        }
    }
}
