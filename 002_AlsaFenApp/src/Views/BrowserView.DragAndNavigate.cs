/*
 * Starts a drag from the item list once the pointer has moved far enough from the recorded press,
 * and moves the list selection one step up or down. The drag reads the press, item and point
 * stored on the view, and clears the press so later moves of the same gesture return early.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    private async void OnItemMoved(object? sender, PointerEventArgs e)
    {
        PointerPressedEventArgs? press = _press;
        BrowserItem? item = _pressItem;
        if (press is null || item is null)
        {
            return;
        }

        Point now = e.GetPosition(ItemList);
        // This uses the summed horizontal and vertical distance: a move of 3 px right and 2 px
        // down (sum 5) stays a click, while 4 and 2 (sum 6) starts the drag.
        if (System.Math.Abs(now.X - _pressPoint.X) + System.Math.Abs(now.Y - _pressPoint.Y) < 6)
        {
            return;
        }

        // This is cleared before any await, so move events arriving during the drag take the early
        // return.
        _press = null;
        var data = new DataTransfer();

        // Dragging a sample or a preset also offers the file itself when the storage provider can resolve it.
        if ((item.Kind == BrowserItemKind.Sample || item.Kind == BrowserItemKind.Preset) && item.Path is not null)
        {
            DataTransferItem dragItem = DragFormats.CreateItem(DragFormats.SampleFiles, new[] { item.Path }, item.Name);
            IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            Avalonia.Platform.Storage.IStorageFile? file = storage is null ? null : await storage.TryGetFileFromPathAsync(item.Path);
            if (file is not null)
            {
                dragItem.SetFile(file);
            }

            data.Add(dragItem);
        }
        else
        {
            data.Add(DragFormats.CreateItem(DragFormats.BrowserItem, item, item.Name));
        }

        await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
    }

    public void NavigateUp()
    {
        if (ItemList.ItemCount == 0)
        {
            return;
        }

        // With nothing selected (index -1) this clamps to 0, and at the top the selection stays at
        // 0.
        int idx = System.Math.Max(0, ItemList.SelectedIndex - 1);
        ItemList.SelectedIndex = idx;
        ItemList.ScrollIntoView(idx);
    }

    public void NavigateDown()
    {
        if (ItemList.ItemCount == 0)
        {
            return;
        }

        // Index -1 plus one selects the first item, and at the end the last item stays selected.
        int idx = System.Math.Min(ItemList.ItemCount - 1, ItemList.SelectedIndex + 1);
        ItemList.SelectedIndex = idx;
        ItemList.ScrollIntoView(idx);
    }
}
