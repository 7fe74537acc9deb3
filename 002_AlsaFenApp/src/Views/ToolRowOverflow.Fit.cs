using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;

namespace AlsaFen.App.Views;

internal sealed partial class ToolRowOverflow
{
    bool _fitting;

    /// <summary>
    /// Folds the first controls of the order into the chevron's menu until the row fits the
    /// available width (the yield control is hidden rather than moved), and brings them back,
    /// last folded first, when there is room again.
    /// </summary>
    void Fit()
    {
        if (_fitting) return;
        var available = _available();
        if (double.IsNaN(available) || available <= 0) return;
        // The width the row would need with every control back in it: what its controls measure
        // now (the row's own desired width stops at the width it is given) plus the remembered
        // widths of the folded ones.
        var folded = _order.Take(_collapsed).Sum(Width);
        var shown = _row.Children.Where(c => c.IsVisible).Sum(c => c.DesiredSize.Width + _row.Spacing) - _row.Spacing;
        var full = shown - (_more.IsVisible ? MoreWidth : 0) + folded;
        var count = 0;
        var need = full;
        while (count < _order.Length && need > available)
        {
            need -= Width(_order[count]);
            count++;
            if (count == 1) need += MoreWidth;
        }
        if (count == _collapsed) return;
        _fitting = true;
        // Applied after this layout pass, so the row is not changed while it is being arranged.
        Dispatcher.UIThread.Post(() =>
        {
            try { Apply(count); }
            finally { _fitting = false; }
        });
    }

    void Apply(int count)
    {
        for (var i = 0; i < _order.Length; i++)
        {
            var control = _order[i];
            var fold = i < count;
            var isFolded = control == _yield ? !control.IsVisible : _menu.Children.Contains(control);
            if (fold == isFolded) continue;
            if (fold)
            {
                _widths[control] = Width(control);
                if (control == _yield) control.IsVisible = false;
                else
                {
                    ((Panel)control.Parent!).Children.Remove(control);
                    _menu.Children.Insert(_menu.Children.Count(c => System.Array.IndexOf(_order, c) < i), control);
                }
            }
            else if (control == _yield) control.IsVisible = true;
            else
            {
                _menu.Children.Remove(control);
                var (home, siblings) = _homes[control];
                // Back to its place among the siblings that are in the panel now.
                var before = siblings.TakeWhile(s => s != control).Count(home.Children.Contains);
                home.Children.Insert(before, control);
            }
        }
        _collapsed = count;
        _more.IsVisible = count > 0;
    }
}
