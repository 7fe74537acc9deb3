/*
 * Handles an insert rack's drag-and-drop and menus, and sizes parts of the strip's layout. Slot
 * drags decide their effect in OnSlotDragOver and act in OnSlotDrop. Slot and output context menus
 * are built fresh from the current Track and its Owner. OpenInsert shows a parameter editor for an
 * insert's device and remembers it in OpenedFlyout. Adapt changes a layout value and re-measures
 * the controls above it, and Refresh shows or hides the loudness button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views
{
    public partial class MixerStrip : UserControl
    {
        // An insert slot accepts an effect from the browser or a filled slot
        // dragged from the same project; Ctrl copies instead of moving.
        void OnSlotDragOver(object? sender, DragEventArgs e)
        {
            // A dragged track is the send rack's affair.
            if (e.DataTransfer.Contains(DragFormats.ProjectTrack))
            {
                // The event is left unhandled here, so it keeps bubbling to other handlers.
                return;
            }

            var slot = SlotOf(e.Source);
            var item = e.DataTransfer.TryGetValue(DragFormats.BrowserItem);
            var moved = e.DataTransfer.TryGetValue(DragFormats.InsertSlot);
            // A browser item that is not an instrument gives Copy. A filled slot from the same
            // Owner gives Move, or Copy with Ctrl held. No slot under the pointer, an instrument,
            // an empty slot or another Owner gives None.
            e.DragEffects = slot is null ? DragDropEffects.None
                : item is not null && !item.IsInstrument ? DragDropEffects.Copy
                : moved is not null && moved.IsFilled && ReferenceEquals(moved.Track.Owner, slot.Track.Owner)
                    ? (e.KeyModifiers.HasFlag(KeyModifiers.Control) ? DragDropEffects.Copy : DragDropEffects.Move)
                : DragDropEffects.None;
            // This is marked handled even for None, so parent handlers do not replace the chosen
            // effect.
            e.Handled = true;
        }

        void OnSlotDrop(object? sender, DragEventArgs e)
        {
            if (e.DataTransfer.Contains(DragFormats.ProjectTrack))
            {
                return; // the send rack owns this drop
            }

            var slot = SlotOf(e.Source);
            if (slot is null)
            {
                return;
            }
            // The drop counts as handled once a slot is found, even if neither payload applies.
            e.Handled = true;
            // The browser payload is tried first, and instruments fall through to the slot payload
            // check. A slot payload goes to TransferTo, with the Ctrl state passed as its second
            // argument.
            if (e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { IsInstrument: false } item)
            {
                slot.Insert(item);
            }
            else if (e.DataTransfer.TryGetValue(DragFormats.InsertSlot) is { } moved)
            {
                moved.TransferTo(slot, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            }
        }

        /// <summary>
        /// Walks up the visual tree to the nearest Border with the "slot" class. If none is found,
        /// it falls back to the source itself.
        /// </summary>
        static Control? SlotControl(object? source)
        {
            for (Visual? v = source as Visual; v is not null; v = v.GetVisualParent())
            {
                if (v is Border border && border.Classes.Contains("slot"))
                {
                    return border;
                }
            }
            return (Control?)source;
        }

        void OpenInsert(InsertSlotViewModel slot, Control anchor)
        {
            // With no Track, or when the Owner opens no device, nothing is shown.
            var device = Track?.Owner.OpenInsert(slot);
            if (device is null)
            {
                return;
            }
            // Parameters wrap left to right inside a 340-wide panel, one ParamCell each, with
            // template recycling enabled.
            var body = new ItemsControl
            {
                ItemsSource = device.Parameters,
                 ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel
                 {
                     Orientation = Orientation.Horizontal,
                     MaxWidth = 340
                 }),
                ItemTemplate = new FuncDataTemplate<ParamViewModel>((_, _) => new ParamCell(), true)
            };
            var fly = new Flyout
            {
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                        {
                            new TextBlock
                            {
                                Text = slot.Track.Name + " · " + device.Name,
                                FontWeight = FontWeight.SemiBold
                            },
                            body
                        }
                },
                Placement = PlacementMode.RightEdgeAlignedTop
            };
            fly.ShowAt(anchor);
            // Kept so callers can reach the editor shown last.
            OpenedFlyout = fly;
        }

        /// The flyout of the plugin editor last opened.
        public Flyout? OpenedFlyout { get; private set; }

        ContextMenu EffectsMenu(InsertSlotViewModel slot)
        {
            var menu = new ContextMenu();
            foreach (var group in EffectGroups(slot))
            {
                menu.Items.Add(group);
            }
            return menu;
        }

        // One menu group per folder of the insert choices; each entry inserts
        // its plugin into the slot.
        List<MenuItem> EffectGroups(InsertSlotViewModel slot)
        {
            var groups = new List<MenuItem>();
            // Without a track Owner the list is empty, so the Effects and Replace menus have no
            // groups.
            if (Track?.Owner is not { } owner)
            {
                return groups;
            }
            // Item1 of each choice is its folder. GroupBy keeps folders in the order they first
            // appear.
            foreach (var folder in owner.InsertChoices(Track.Id).GroupBy(choice => choice.Item1))
            {
                var group = new MenuItem { Header = folder.Key };
                foreach (var (_, item) in folder)
                {
                    var plugin = item;
                    var entry = new MenuItem { Header = plugin.Name };
                    // Each entry captures its own plugin, so a click inserts that plugin into this
                    // slot.
                    entry.Click += (_, _) => slot.Insert(plugin);
                    group.Items.Add(entry);
                }
                groups.Add(group);
            }
            return groups;
        }

        ContextMenu SlotMenu(InsertSlotViewModel slot)
        {
            var menu = new ContextMenu();
            // Each action is wrapped in a RelayCommand, and entries like Move Up are disabled when
            // the slot cannot move that way.
            void Add(string text, Action action, bool enabled = true) => menu.Items.Add(
                new MenuItem { Header = text, Command = new RelayCommand(action), IsEnabled = enabled });

            // The flyout anchors to the slot's container, or to the whole list if that container
            // is not realized.
            Add("Edit", () => OpenInsert(slot, InsertsList.ContainerFromItem(slot) ?? InsertsList));
            // The label reflects the bypass state at the moment the menu is built.
            Add(slot.Bypass ? "Activate" : "Bypass", slot.ToggleBypass);
            // A slot at index 2 moves to 1.
            Add("Move Up", () => slot.MoveTo(slot.Index - 1), slot.CanMoveUp);
            Add("Move Down", () => slot.MoveTo(slot.Index + 1), slot.CanMoveDown);

            // Replace reuses the effect groups, so a pick is inserted into this same slot.
            var replace = new MenuItem { Header = "Replace" };
            foreach (var group in EffectGroups(slot))
            {
                replace.Items.Add(group);
            }
            menu.Items.Add(replace);

            menu.Items.Add(new Separator());
            Add("Remove", slot.Remove);
            return menu;
        }

        // Output choices for the track's output button; the current one is
        // checked.
        ContextMenu? OutputMenu()
        {
            if (Track is not { } track)
            {
                return null;
            }
            var menu = new ContextMenu();
            // Each choice gives a label, a destination and whether it is the current output.
            foreach (var (folder, destination, selected) in track.OutputChoices())
            {
                var entry = new MenuItem
                {
                    Header = folder,
                    Icon = selected ? Icons.Check() : null
                };
                entry.Click += (_, _) => track.SetOutput(destination);
                menu.Items.Add(entry);
            }
            return menu;
        }

        // Sets a layout value only when it changes, then invalidates measure
        // on the way up to this strip.
        void Adapt(Layoutable control, StyledProperty<double> property, double value)
        {
            // An equal value returns early, so no layout pass is triggered.
            if (control.GetValue(property) is double current && current.Equals(value))
            {
                return;
            }
            control.SetValue(property, value);
            // Invalidation runs from the control up to, but not including, this strip.
            for (Visual? visual = control; visual is not null && !ReferenceEquals(visual, this); visual = visual.GetVisualParent())
            {
                (visual as Layoutable)?.InvalidateMeasure();
            }
        }

        /// <summary>
        /// The button shows only when ShowLoudness is set and the track is the master. A null Track
        /// hides it.
        /// </summary>
        void Refresh(object? _, EventArgs __) => LoudnessButton.IsVisible = ShowLoudness && Track is { IsMaster: true };
    }
}
