/*
 * Drives the Auto Mix window headlessly over two analysed audio tracks, one loud and one quiet.
 * Each test clicks buttons or changes combo boxes, then checks the session state and status texts
 * that follow. Clicks are raised as routed events and followed by a run of the UI queue. Steps
 * that finish later are awaited by polling the dispatcher with short sleeps up to a fixed limit.
 */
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
    /// <summary>
    /// Looks a control up by name; a missing name gives null here and fails only where the control
    /// is first used.
    /// </summary>
    private static T Named<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Raises Click directly, without pointer input, so no layout or hit testing is needed; RunJobs
    /// then drains what the handler posted.
    /// </summary>
    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Two audio tracks, analysed, and the Auto Mix window over them as View ▸ Auto Mix… opens it.</summary>
    private static async Task<(MainWindow Main, AutoMixWindow Window)> Analysed(AppStudio app)
    {
        // Levels 16384 and 2000 make one track clearly louder than the other; the later tests
        // expect balance findings for both kick and pad.
        foreach (var (name, level) in new[] { ("kick.wav", (short)16384), ("pad.wav", (short)2000) })
            app.Run("audio.import", new() { ["path"] = Studio.SquareWav(Path.Combine(app.Dir, name), level: level), ["start"] = 0, ["trackId"] = app.NewTrack("audio") });
        var main = app.Window();
        // The analysis runs before the window opens, so the window starts with findings to show.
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
        // The first tilt slider was set to 2, and the session must report 2 for the first tilt
        // group.
        Assert.Equal(2, app.Session.AutoMixTilt(AlsaFen.Core.DawSession.TiltGroups.Keys.First()));
        main.Close();
    }

    [AvaloniaFact]
    public async Task TickingTwoAcceptedFixesEnablesUndoSelected()
    {
        using var app = new AppStudio();
        var (main, window) = await Analysed(app);
        var cards = Named<StackPanel>(window, "_cards");
        // Two suggestions accepted from their cards, one after the other.
        foreach (var (accept, count) in new[] { ("AutoMixAccept:balance:kick:level", 1), ("AutoMixAccept:abruptend:fade", 2) })
        {
            Click(cards.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == accept));
            // Accepting a fix completes later, so the loop drains the UI queue every 20 ms, for at
            // most 250 rounds (about 5 s), until the session counts this many accepted fixes.
            for (int i = 0; i < 250 && app.Session.AutoMixAcceptedNow.Count < count; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
            Dispatcher.UIThread.RunJobs();
        }

        // ToList collects the matches before any box is ticked, so the loop does not enumerate the
        // tree while changing it.
        foreach (var pick in cards.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Name?.StartsWith("AutoMixWithdrawPick:") == true).ToList())
            pick.IsChecked = true;
        var undoSelected = cards.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "AutoMixWithdrawSelected");
        Assert.True(undoSelected.IsEnabled);
        Assert.Equal("Undo Selected (2)", undoSelected.Content);
        main.Close();
    }

    [AvaloniaFact]
    public async Task HearPlanAndCheckDeliverablesRunFromTheirButtons()
    {
        using var app = new AppStudio();
        var (main, window) = await Analysed(app);

        Click(Named<Button>(window, "_hearPlan"));
        Assert.True(app.Session.PreviewingAutoMixPlan);
        // A second click on the same button turns the plan preview off again.
        Click(Named<Button>(window, "_hearPlan"));
        Assert.False(app.Session.PreviewingAutoMixPlan);

        // With nothing in the render queue the check reports why.
        Click(Named<Button>(window, "_checkDeliverables"));
        // Waits until the progress bar hides, or until 100 rounds of 20 ms have passed.
        for (int i = 0; i < 100 && Named<ProgressBar>(window, "_progress").IsVisible; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        Assert.Contains("render queue is empty", Named<TextBlock>(window, "_status").Text);
        main.Close();
    }

    [AvaloniaFact]
    public async Task DropDownsHearStreamingAndSpeakersPickCardsCompareRunsAndHearVersions()
    {
        using var app = new AppStudio();
        var (main, window) = await Analysed(app);
        var status = Named<TextBlock>(window, "_status");
        List<string> Cards() => [.. Named<StackPanel>(window, "_cards").GetLogicalDescendants().OfType<Control>()
            .Where(c => c.Name?.StartsWith("AutoMixCard:") == true).Select(c => c.Name!["AutoMixCard:".Length..])];

        // The pattern expects a signed gain with one decimal place, and the minus is the
        // typographic minus sign, not a hyphen.
        Named<ComboBox>(window, "_streaming").SelectedIndex = 1;
        Assert.Matches(@"^Spotify: the mix plays [+−]\d+\.\d dB\.$", status.Text);
        Named<ComboBox>(window, "_speaker").SelectedIndex = 1;
        Assert.StartsWith("On the Phone: ", status.Text);
        Assert.Equal("phone", app.Session.HearingSpeaker);

        // A second analysis of the same mix, as Analyze runs it: the two runs side by side.
        await window.AnalyzeAsync();
        // Each analysis is kept as a run, so two analyses give two entries to compare.
        Assert.Equal(["Run 1", "Run 2"], (IEnumerable<string>)Named<ComboBox>(window, "_compareB").ItemsSource!);
        Named<ComboBox>(window, "_compareA").SelectedIndex = 0;
        Named<ComboBox>(window, "_compareB").SelectedIndex = 1;
        Assert.StartsWith("Loudness ", Named<TextBlock>(window, "_comparison").Text);

        // Order by name, then one kind, then All from the highest threshold on.
        var titles = app.Session.AutoMix!.Findings.ToDictionary(f => f.Id, f => f.Title);
        Named<ComboBox>(window, "_cardSort").SelectedIndex = 1;
        // Sort index 1 orders the cards by finding title, ignoring case in the current culture;
        // ids are mapped back to titles to check that order.
        Assert.Equal(Cards().OrderBy(id => titles[id], StringComparer.CurrentCultureIgnoreCase), Cards());
        Named<ComboBox>(window, "_cardFilter").SelectedItem = "Balance";
        Assert.Equal(["balance:kick", "balance:pad"], Cards());
        Named<ComboBox>(window, "_cardFilter").SelectedItem = "All";
        // Index 4 stores 0.5 on the project, so only findings of severity 0.5 or more keep cards;
        // both sides are sorted because only which cards appear is checked.
        Named<ComboBox>(window, "_showFrom").SelectedIndex = 4;
        Assert.Equal(0.5, app.Session.Project.MixShowFrom);
        Assert.Equal(app.Session.AutoMix!.Findings.Where(f => f.Severity >= 0.5).Select(f => f.Id).Order(), Cards().Order());

        // A render queue version heard, then the mix again.
        app.Run("automix.deliverables", new JsonObject { ["versions"] = new JsonArray("main") });
        Dispatcher.UIThread.RunJobs();
        var version = Named<ComboBox>(window, "_version");
        Assert.Equal(["The Mix", "Main"], (IEnumerable<string>)version.ItemsSource!);
        version.SelectedItem = "Main";
        Assert.Equal("Main", app.Session.HearingRenderVersion);
        version.SelectedItem = "The Mix";
        Assert.Null(app.Session.HearingRenderVersion);
        main.Close();
    }
}
