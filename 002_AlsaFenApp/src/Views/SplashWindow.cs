using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AlsaFen.App.Views;

/// <summary>
/// The welcome splash: a borderless, centered, topmost card with the logo,
/// the product name, the version and the copyright line. The card fades in
/// while it scales up from 82% with a back-ease overshoot.
/// </summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Starts at 82% so that setting the scale to 1 in Reveal runs the 650 ms overshoot transition;
    /// starting at 1 would leave nothing to animate.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.82, 0.82);
    private readonly Border _card;

    /// <summary>
    /// How long the splash always shows before the windows swap.
    /// </summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(2);

    public Image Logo { get; }
    public TextBlock VersionText { get; }
    public bool Revealed { get; private set; }

    public SplashWindow()
    {
        Title = "GAS Music Studio";
        Width = 460;
        Height = 520;
        CanResize = false;
        // Together with the transparent background and transparency hint, only the rounded card is
        // drawn; the 10 px card margin keeps its border off the window edge.
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        // The logo mark; a missing asset only leaves the image empty.
        var logo = new Image
        {
            Width = 300,
            Height = 300,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Only IO and argument failures are caught, so any other exception while decoding the
        // asset still escapes the constructor.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://GASMusicStudio/Assets/gas-mark.png"));
            logo.Source = new Bitmap(stream);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            Trace.WriteLine($"Splash logo: {ex.Message}");
        }
        Logo = logo;

        // Version line — muted, under the wordmark.
        VersionText = new TextBlock
        {
            Text = "Version " + ReleaseInfo.DisplayVersion,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(181, 181, 181)),
        };
        var title = new TextBlock
        {
            Text = "GAS Music Studio",
            FontSize = 34,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var smallPrint = new TextBlock
        {
            Text = ReleaseInfo.Copyright,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
            Margin = new Thickness(0, 14, 0, 0),
        };

        // Opacity starts at 0 and the transitions are attached at construction, so the first
        // change to 1 in Reveal fades the card in rather than snapping.
        _card = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(24, 26, 24, 22),
            Margin = new Thickness(10),
            Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x1E, 0x1E, 0x1E)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Opacity = 0,
            RenderTransform = _scale,
            RenderTransformOrigin = RelativePoint.Center,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Children = { logo, title, VersionText, smallPrint },
            },
            Transitions = new Transitions
            {
                // The card fades in over 420 ms.
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(420),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
            },
        };

        // The slam: 82% → 100% with a back-ease overshoot, 650 ms.
        _scale.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = ScaleTransform.ScaleXProperty,
                Duration = TimeSpan.FromMilliseconds(650),
                Easing = new Avalonia.Animation.Easings.BackEaseOut(),
            },
            new DoubleTransition
            {
                Property = ScaleTransform.ScaleYProperty,
                Duration = TimeSpan.FromMilliseconds(650),
                Easing = new Avalonia.Animation.Easings.BackEaseOut(),
            },
        };

        Content = _card;
        // Reveal runs on Opened, not in the constructor, so the transitions start once the window
        // is on screen and the first frames of the animation are not lost.
        Opened += (_, _) => Reveal();
    }

    /// <summary>
    /// Reveal — card fades in, logo slams in. One discipline for
    /// reveal and dismiss: set the target, transitions do the acting.
    /// </summary>
    private void Reveal()
    {
        // Revealed is set before the targets change, so it reports true as soon as the animation
        // has been started, not when it finishes.
        Revealed = true;
        _card.Opacity = 1;
        _scale.ScaleX = _scale.ScaleY = 1;
    }

    /// <summary>
    /// The graceful dismissal: the card fades out over 260 ms, then the
    /// window closes.
    /// </summary>
    public async Task FadeOutAndCloseAsync()
    {
        // Swaps the 420 ms ease-out for a 260 ms ease-in before the target changes, because a
        // transition only applies to changes made after it is attached.
        _card.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(260),
                Easing = new Avalonia.Animation.Easings.CubicEaseIn(),
            },
        };
        _card.Opacity = 0;
        // 280 ms is the 260 ms fade plus 20 ms, so Close runs after the card has finished fading
        // out.
        await Task.Delay(280);
        Close();
    }
}
