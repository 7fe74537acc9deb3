using System.Text.Json.Nodes;
using AlsaFen.App.Views;
using AlsaFen.Tests.Core;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class AutoMixWindowTests
{
    private static T Named<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Two audio tracks, analysed, and the Auto Mix window over them as View ▸ Auto Mix… opens it.</summary>
    private static async Task<(MainWindow Main, AutoMixWindow Window)> Analysed(AppStudio app)
    {
        foreach (var (name, level) in new[] { ("kick.wav", (short)16384), ("pad.wav", (short)2000) })
            app.Run("audio.import", new() { ["path"] = Studio.SquareWav(Path.Combine(app.Dir, name), level: level), ["start"] = 0, ["trackId"] = app.NewTrack("audio") });
        var main = app.Window();
        await app.Vm.ExecuteAsync("automix.analyze", new JsonObject());
        var window = AutoMixWindow.ShowFor(main, app.Vm);
        Dispatcher.UIThread.RunJobs();
        return (main, window);
    }

    [AvaloniaFact]
    public async Task SaveTemplateKeepsTheBalanceKnobsAsATemplateTheListOffers()
    {
        using var app = new AppStudio();
        var (main, window) = await Analysed(app);

        // A balance knob moved, then Save template… named in its prompt.
        Named<WrapPanel>(window, "_tilt").GetLogicalDescendants().OfType<Slider>().First().Value = 2;
        Click(Named<Button>(window, "_saveTemplate"));
        var prompt = window.OwnedWindows.OfType<TextPrompt>().Single();
        prompt.GetVisualDescendants().OfType<TextBox>().Single().Text = "Loud Vocals";
        Click(prompt.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "OK")));

        var list = Named<ComboBox>(window, "_template");
        Assert.Contains("Loud Vocals", (IEnumerable<string>)list.ItemsSource!);
        Assert.Equal("Loud Vocals", list.SelectedItem);
        Assert.Equal(2, app.Session.AutoMixTilt(AlsaFen.Core.DawSession.TiltGroups.Keys.First()));
        main.Close();
    }

    [AvaloniaFact]
    public async Task HearPlanAndCheckDeliverablesRunFromTheirButtons()
    {
        using var app = new AppStudio();
        var (main, window) = await Analysed(app);

        Click(Named<Button>(window, "_hearPlan"));
        Assert.True(app.Session.PreviewingAutoMixPlan);
        Click(Named<Button>(window, "_hearPlan"));
        Assert.False(app.Session.PreviewingAutoMixPlan);

        // With nothing in the render queue the check reports why.
        Click(Named<Button>(window, "_checkDeliverables"));
        for (int i = 0; i < 100 && Named<ProgressBar>(window, "_progress").IsVisible; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        Assert.Contains("render queue is empty", Named<TextBlock>(window, "_status").Text);
        main.Close();
    }
}
