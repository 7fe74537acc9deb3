/*
 * Wires a send rack so that dragging a send knob or number box edits the send bound to that
 * control, and each drag becomes one undo gesture. Drag-start opens a gesture from the control's
 * SendViewModel, value changes go through SetDb, and drag-end, a DataContext change or detachment
 * disposes it. Only one gesture is held at a time, in _gesture. The two buttons act on the rack's
 * TrackViewModel.
 */
using System;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views {
    public partial class SendRack : UserControl {
        private IDisposable? _gesture;    // Undo gesture held across a continuous drag of one send

        public SendRack() {
            InitializeComponent();

            // When the DataContext is not a TrackViewModel, the null-conditional makes the click
            // do nothing.
            AddReturnButton.Click += (_ , _ ) => (DataContext as TrackViewModel)?.Owner.Execute("track.create",
                new JsonObject { ["type"] = "return" });              // create a Return; its sends appear here
            SendTapButton.Click += (_, _) => (DataContext as TrackViewModel)?.TogglePreFader();

            // The handlers are added on the rack with Direct and Bubble, so events raised by any
            // child knob or number box reach them; the send is taken from e.Source, because sender
            // is the rack itself.
            AddHandler(SendKnob.ValueChangingEvent, Change, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(DragNumberBox.ValueChangingEvent, Change, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(SendKnob.DragStartedEvent, Begin, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(DragNumberBox.DragStartedEvent, Begin, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(SendKnob.DragCompletedEvent, Complete, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(DragNumberBox.DragCompletedEvent, Complete, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            DataContextChanged += (_, _) => End();                    // rebinds on track switch, so release any open gesture
            DetachedFromVisualTree += (_, _) => End();
        }

        // Continuous drag / typed commit -> SendViewModel; coalesced by the open gesture
        private void Change(object? sender, NumberChangingEventArgs e) {
            // Events from controls not bound to a SendViewModel are left unhandled and can keep
            // bubbling.
            if((e.Source as Control)?.DataContext is not SendViewModel send)
                return;
            send.SetDb(e.Value);
            e.Handled = true;
        }

        // Begin -> one Undo gesture held for that send's whole drag
        private void Begin(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
            if((e.Source as Control)?.DataContext is not SendViewModel send)
                return;
            // Closes any gesture still open, so a drag start that arrives without a matching
            // completion does not leave the earlier gesture undisposed.
            End();
            _gesture = send.BeginGesture();
            e.Handled = true;
        }

        // Drag finished -> close the open gesture
        private void Complete(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
            // The event source is not checked, so any drag completion closes whatever gesture is
            // open.
            End();
            e.Handled = true;
        }

        /// <summary>
        /// Repeated calls are harmless, because _gesture is null after the first call.
        /// </summary>
        private void End() {
            _gesture?.Dispose();
            _gesture = null;
        }
    }
}
