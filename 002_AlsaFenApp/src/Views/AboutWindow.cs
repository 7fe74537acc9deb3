using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AlsaFen.App.Views;

public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Classes.Add("settings");
        Title = "About GAS Music Studio";
        Width = 460;
        // Width stays at 460 while height follows the content, so wrapped text lines grow the
        // window downward.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // A resource observable rather than a one-time lookup keeps the background in step if the
        // panel brush resource changes while open.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var logo = new Bitmap(AssetLoader.Open(new Uri("avares://GASMusicStudio/Assets/gas-icon.png")));
        // Disposing only after Closed keeps the bitmap valid for as long as the Image can render
        // it.
        Closed += (_, _) => logo.Dispose();

        // Being both cancel and default makes Escape and Enter each close the dialog.
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new Image { Source = logo, Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = $"GAS Music Studio {ReleaseInfo.DisplayVersion}", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = ReleaseInfo.Copyright, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Created by Alex Sample.", TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Third-party components retain their own licenses. See THIRD_PARTY.md and the component notices included with beta releases.",
                    TextWrapping = TextWrapping.Wrap
                },
                close
            }
        };
    }
}
