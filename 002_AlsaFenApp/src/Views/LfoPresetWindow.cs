/*
 * Shows a non-modal window of LFO presets as clickable waveform cards, filtered by a category list
 * and a search box. Every category or search change calls Refresh, which rebuilds all cards from
 * LfoPresets.All(). A card click runs Apply, which sends "lfo.applyPreset" through the box's
 * owner. A star toggles the preset id in the favorites list held by the owner's settings, then
 * saves. LfoPresetPreview draws each card's waveform from its parameters.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>LFO preset browser with a category list, search and waveform cards.</summary>
public sealed class LfoPresetWindow : Window
{
    private readonly DeviceBoxViewModel _box;
    private readonly WrapPanel _cards = new()
    {
        Orientation = Orientation.Horizontal,
    };

    private readonly ListBox _categories = new()
    {
        Name = "LfoCategories",
        Width = 150,
    };

    private readonly TextBox _search = new()
    {
        Name = "LfoSearch",
        PlaceholderText = "Search presets",
        Margin = new Avalonia.Thickness(6),
    };

    private readonly TextBlock _status = new()
    {
        Margin = new Avalonia.Thickness(8),
        FontSize = 11,
    };

    /// <summary>
    /// Same list object as the owner's settings, so toggling a star changes the settings directly
    /// and only SaveSettings is needed afterwards.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _favorites;

    private LfoPresetWindow(DeviceBoxViewModel box)
    {
        _box = box;
        _favorites = box.Owner.Settings.FavoriteLfoPresets;
        Title = "LFO Presets";
        Width = 800;
        Height = 510;
        MinWidth = 650;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("150,*"),
        };
        var save = new Button
        {
            Name = "SaveLfoPresetButton",
            Content = "Save User Preset…",
            Margin = new Avalonia.Thickness(6),
        };
        root.Children.Add(save);
        Grid.SetColumn(_search, 1);
        root.Children.Add(_search);
        Grid.SetRow(_categories, 1);
        root.Children.Add(_categories);
        var scroll = new ScrollViewer { Content = _cards, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        Grid.SetColumn(scroll, 1);
        root.Children.Add(scroll);
        Grid.SetRow(_status, 2);
        Grid.SetColumnSpan(_status, 2);
        root.Children.Add(_status);
        Content = root;

        // Refresh treats "All" and "Favorites" specially; every other entry must equal a preset's
        // Category exactly. Factory categories follow in first-seen order, without duplicates.
        _categories.ItemsSource = new[]
        {
            "All",
            "Favorites",
            "User",
        }
            .Concat(LfoPresets.FactoryPresets.Select(p => p.Category).Distinct())
            .ToList();
        _categories.SelectionChanged += (_, _) => Refresh();
        // Set after subscribing so the resulting SelectionChanged fills the cards on open.
        _categories.SelectedIndex = 0;
        _search.TextChanged += (_, _) => Refresh();
        save.Click += async (_, _) =>
        {
            var name = await TextPrompt.ShowAsync(this, "Save LFO Preset", "Name:", "My LFO");
            // A null result ends the handler without saving anything.
            if (name is null)
            {
                return;
            }

            _box.Owner.Execute("lfo.savePreset", SaveArgs(name));
            // Changing the selection already triggers Refresh; the explicit call still refreshes
            // when "User" was already selected.
            _categories.SelectedItem = "User";
            Refresh();
        };
    }

    /// <summary>
    /// Builds a new object on every call, so the keys added by SaveArgs and Apply never carry over
    /// between commands.
    /// </summary>
    private JsonObject Args() => new()
    {
        ["trackId"] = _box.TrackId,
        ["deviceId"] = _box.DeviceId,
    };

    private JsonObject SaveArgs(string name)
    {
        var args = Args();
        args["name"] = name;
        return args;
    }

    public void Apply(LfoPreset preset)
    {
        var current = _box.Owner.Session.Project.FindTrack(_box.TrackId)?.FindDevice(_box.DeviceId);
        // With TrackId 0 the check is skipped. Otherwise a missing device gives a null Type, which
        // differs from "lfo". For example, a deleted device on track 3 shows the removal message
        // and sends nothing.
        if (current?.Type != "lfo" && _box.TrackId != 0)
        {
            _status.Text = "This LFO was removed.";
            return;
        }

        var args = Args();
        args["preset"] = preset.Id;
        _box.Owner.Execute("lfo.applyPreset", args);
        _status.Text = $"Loaded {preset.Name} · {preset.Category}";
    }

    private void Refresh()
    {
        // Falls back to "All" when nothing is selected.
        var category = _categories.SelectedItem as string ?? "All";
        // An empty query matches every preset, because Contains("") is true.
        var query = _search.Text?.Trim() ?? "";
        // For example, with "Favorites" and query "saw", this keeps only favorited presets whose
        // name or category contains "saw", ignoring case.
        var presets = LfoPresets.All()
            .Where(p => (category == "All" ||
                         (category == "Favorites" && _favorites.Contains(p.Id)) ||
                         p.Category == category)
                && (p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || p.Category.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Every card is rebuilt from scratch. Each foreach iteration gives the click handlers
        // their own preset variable.
        _cards.Children.Clear();
        foreach (var preset in presets)
        {
            var card = new Grid { Width = 148, Height = 98, Margin = new Avalonia.Thickness(4) };
            var body = new StackPanel { Spacing = 5 };
            body.Children.Add(new LfoPresetPreview(preset) { Height = 52, Width = 132 });
            body.Children.Add(new TextBlock
            {
                Text = preset.Name,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Margin = new Avalonia.Thickness(0, 0, 20, 0),
                FontSize = 11,
            });
            // For example, an id "factory:slow-sine" becomes "Preset_factory_slow_sine".
            var click = new Button
            {
                Name = "Preset_" + preset.Id.Replace(':', '_').Replace('-', '_'),
                Content = body,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Avalonia.Thickness(5),
            };
            click.Click += (_, _) => Apply(preset);
            card.Children.Add(click);
            // Sits over the card button at its bottom-right corner. The name's 20-pixel right
            // margin keeps the text clear of it.
            var star = new Button
            {
                Content = Controls.Icons.Make(_favorites.Contains(preset.Id) ? Controls.IconKind.StarFilled : Controls.IconKind.Star, 12),
                Width = 23,
                Height = 23,
                Padding = new Avalonia.Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                Margin = new Avalonia.Thickness(0, 0, 5, 7),
            };
            star.Click += (_, e) =>
            {
                // Remove returns false when the id is absent, so one click toggles it in or out.
                if (!_favorites.Remove(preset.Id))
                {
                    _favorites.Add(preset.Id);
                }

                _box.Owner.SaveSettings();
                // Rebuilding updates the star icon and, in the Favorites view, drops a card that
                // was just unstarred. Handled stops the click from reaching anything beneath.
                Refresh();
                e.Handled = true;
            };
            card.Children.Add(star);
            _cards.Children.Add(card);
        }

        _status.Text = $"{category} · {presets.Count} presets · click a waveform to load";
    }

    /// <summary>
    /// Opens without blocking and returns the window, so the caller can later call Apply on it.
    /// </summary>
    public static LfoPresetWindow ShowFor(Window owner, DeviceBoxViewModel box)
    {
        var window = new LfoPresetWindow(box);
        window.Show(owner);
        return window;
    }
}

/// <summary>Tiny preview of a preset's LFO shape.</summary>
public sealed class LfoPresetPreview : Control
{
    private readonly LfoPreset _preset;

    public LfoPresetPreview(LfoPreset preset) => _preset = preset;

    public override void Render(Avalonia.Media.DrawingContext context)
    {
        var geometry = new Avalonia.Media.StreamGeometry();
        var p = _preset.Params;
        using (var ctx = geometry.Open())
        {
            // Takes 129 samples across one cycle. t is capped just below 1, so the last sample
            // stays inside the cycle.
            for (var i = 0; i <= 128; i++)
            {
                var t = Math.Min(0.999999, i / 128.0);
                // Missing parameters read as 0 through GetValueOrDefault.
                var shape = (int)p.GetValueOrDefault("shape");
                var q = Controls.LfoDisplay.ShapePhase(t, p.GetValueOrDefault("skew"), (int)p.GetValueOrDefault("steps"));
                // Shapes 5 and 6 are drawn as 12 flat steps, each step the sine of its index times
                // 17.3. Other shapes go through LfoDisplay.Wave using the skewed, stepped phase.
                var v = shape is 5 or 6 ? Math.Sin(Math.Floor(t * 12) * 17.3) : Controls.LfoDisplay.Wave(shape, q);
                // Maps v from [-1, 1] to y with a 3-pixel inset: v = 1 gives y = 3, and v = -1
                // gives Height - 3.
                var pt = new Avalonia.Point(i / 128.0 * Bounds.Width, 3 + (1 - Math.Clamp(v, -1, 1)) / 2 * (Bounds.Height - 6));
                if (i == 0)
                {
                    // false makes the figure unfilled, and EndFigure(false) leaves it open, so
                    // only a stroked line is drawn.
                    ctx.BeginFigure(pt, false);
                }
                else
                {
                    ctx.LineTo(pt);
                }
            }

            ctx.EndFigure(false);
        }

        // A null brush means no fill, only the 1.5-wide stroke.
        context.DrawGeometry(null, new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#78AFFF")), 1.5), geometry);
    }
}
