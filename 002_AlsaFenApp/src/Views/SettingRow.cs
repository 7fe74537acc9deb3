/*
 * Two content controls whose templates are built in code instead of XAML. A row puts a fixed-width
 * label beside its content, and a section stacks a semibold title above its rows. Label and Title
 * reach the template through template bindings, so changing them later updates the shown text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace AlsaFen.App.Views;

/// <summary>
/// One row of a settings page: a label on the left, the editing control (Content) on the right.
/// Keywords are extra search words; the preferences search matches <see cref="SearchText"/>.
/// </summary>
public class SettingRow : ContentControl
{
    /// <summary>
    /// Styled properties, so Label and Keywords can be set from XAML or styles and bound by the
    /// template.
    /// </summary>
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Label));
    public static readonly StyledProperty<string?> KeywordsProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Keywords));

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Keywords { get => GetValue(KeywordsProperty); set => SetValue(KeywordsProperty, value); }

    /// <summary>The label and the keywords, for the search box.</summary>
    public string SearchText => $"{Label} {Keywords}";

    public SettingRow()
    {
        Margin = new Thickness(0, 2);
        Template = new FuncControlTemplate<SettingRow>((row, scope) =>
        {
            // The fixed 190-pixel width lines up every row's editing control in one column; longer
            // labels wrap instead of pushing it right.
            var label = new TextBlock
            {
                Width = 190,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                [!TextBlock.TextProperty] = row[!LabelProperty],
            };
            // Named PART_ContentPresenter and registered in the template's name scope, this is the
            // presenter ContentControl looks up to host its Content.
            var content = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                VerticalAlignment = VerticalAlignment.Center,
                [!ContentPresenter.ContentProperty] = row[!ContentProperty],
            }.RegisterInNameScope(scope);
            // Only the label is docked; the presenter, as the last child, fills the remaining
            // width.
            DockPanel.SetDock(label, Dock.Left);
            return new DockPanel { Children = { label, content } };
        });
    }
}

/// <summary>A titled block of setting rows; the search keeps it when its title matches.</summary>
public class SettingSection : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SettingSection, string?>(nameof(Title));

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public SettingSection()
    {
        Margin = new Thickness(0, 8, 0, 4);
        // There is no fixed width here: the section's title and its content presenter simply stack
        // with 4 pixels between them.
        Template = new FuncControlTemplate<SettingSection>((section, scope) => new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Classes = { "settingsSection" },
                    [!TextBlock.TextProperty] = section[!TitleProperty],
                },
                new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = section[!ContentProperty],
                }.RegisterInNameScope(scope),
            },
        });
    }
}
