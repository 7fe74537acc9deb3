using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AlsaFen.App.Views;

/// <summary>
/// What the Devices page shows while the track's chain is empty: a hint to drop a device from
/// the browser, and a Load Sample button that asks for a sample to start the chain with (a
/// sampler on the sample). The detail view answers <see cref="LoadSampleRequested"/> with a file
/// picker.
/// </summary>
public sealed class InitialDeviceRack : Border
{
    public event EventHandler? LoadSampleRequested;

    public InitialDeviceRack()
    {
        var load = new Button { Content = "Load Sample…", HorizontalAlignment = HorizontalAlignment.Center };
        load.Classes.Add("tb");
        load.Click += (_, _) => LoadSampleRequested?.Invoke(this, EventArgs.Empty);
        Child = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Drop an instrument or effect from the browser here, or start with a sample.",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = 0.7,
                },
                load,
            },
        };
    }
}
