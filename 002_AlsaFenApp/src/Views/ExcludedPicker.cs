using Avalonia.Controls;

namespace AlsaFen.App.Views;

/// <summary>
/// The tab row <see cref="PanelBuilder.Tabs"/> builds: one button per choice, the current one
/// lit. A panel whose choices can drop out (an operator the algorithm leaves unused, a corner
/// with nothing to edit) refreshes it with the excluded indices, which are greyed out and
/// cannot be picked.
/// </summary>
public sealed class ExcludedPicker : StackPanel
{
    /// <summary>Re-lights the button of the current choice (set by the builder).</summary>
    internal Action? Highlight { get; set; }

    /// <summary>Re-reads the current choice and lights its button.</summary>
    public void Refresh() => Highlight?.Invoke();

    /// <summary>Re-lights the current choice and greys out the excluded ones.</summary>
    public void Refresh(IEnumerable<int> excluded)
    {
        var off = new HashSet<int>(excluded);
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].IsEnabled = !off.Contains(i);
            Children[i].Classes.Set("excluded", off.Contains(i));
        }
        Refresh();
    }
}
