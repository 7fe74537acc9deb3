/*
 * Refreshes the main window on each UI tick and routes window-level pointer and keyboard input,
 * and it also toggles full screen. Each input handler first checks for a workspace: if this window
 * is not embedded and the workspace's active view is another window, it passes the event to that
 * view and stops, so only the shown view handles input. Key-down runs an ordered chain of checks,
 * and the first match marks the event handled and returns. The chain goes from focus-owned fields
 * through modifier chords, audition and map modes, specific bindings, the computer MIDI keyboard
 * and other plain bindings to the built-in delete, arrow and zoom keys. Key-up releases notes that
 * key-down started, and a shared tick counter throttles periodic refreshes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Advances view-model state, then repaints Lanes only when the sample analysis revision or the
    /// root note differs from the cached pair, so an unchanged tick costs no lane redraw.
    /// </summary>
    private void OnUiTick()
    {
        if (ViewModel is not { } vm) return;
        vm.Tick();
        vm.AudioEditor.RefreshAnalysis();
        if (_audioAnalysisRevision != vm.Session.Samples.AnalysisRevision ||
            _audioRoot != vm.RootNote)
        {
            // Both values are cached together so the next tick compares against exactly what was
            // last drawn.
            _audioAnalysisRevision = vm.Session.Samples.AnalysisRevision;
            _audioRoot = vm.RootNote;
            Lanes.InvalidateVisual();
        }
        SessionLauncher.RefreshPlayback();
        HybridSlots.RefreshPlayback();
        HybridHeader.RefreshPlayback();
        // Uses the lane area's current on-screen width, so following keeps the playhead inside the
        // visible span at the present window size.
        vm.Timeline.Follow(Lanes.Bounds.Width, vm.Settings.PlayheadFollow);
        // MIDI Map Mode keeps its overlay current while it is active.
        if (vm.MidiMapMode && _tickCount % 10 == 0)
            RefreshMidiOverlay();
        // The counter is read before this increment by the overlay check and after it here, so the
        // overlay refreshes every 10th tick and MIDI inputs are rescanned every 60th. An
        // EngineException from the rescan is swallowed so the tick continues, and the rescan is
        // simply retried 60 ticks later.
        if (++_tickCount % 60 == 0)
            try { vm.Session.Engine.RefreshMidiInputs(); }
            catch (EngineException) { }
    }

    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_embeddedProject && Workspace?.Active.View is { } active && !ReferenceEquals(active, this)) { active.OnWindowPointerMoved(sender, e); return; }
        if (ViewModel is not { } vm) return;
        // The status-bar hint tracks the innermost hinted control.
        string? best = null;
        // Walks up the visual tree from the event source, so the first hinted control found is the
        // innermost one. A hinted button inside a hinted panel shows the button's hint, and the
        // empty string clears the bar when nothing is hinted.
        for (Visual? visual = e.Source as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is Control control && Hint.GetText(control) is { } text) { best = text; break; }
        }
        vm.HintText = best ?? "";
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_embeddedProject && Workspace?.Active.View is { } active && !ReferenceEquals(active, this)) { active.OnWindowKeyDown(sender, e); return; }
        if (ViewModel is not { } vm) return;
        // Focus comes from _keySource when it is set, otherwise from the host window's focus
        // manager.
        var focus = (_keySource ?? HostWindow).FocusManager?.GetFocusedElement();
        // Editing control text must not trigger global shortcuts.
        if (focus is TextBox) return;
        // A focused tempo/gain/timebase text field owns the digit keys — they are
        // entering a value — so the keyboard and mode shortcuts below stand down.
        if (NumericEntry.TakesKey(focus, e)) return;
        // On a focused audio clip or envelope canvas, Delete and Backspace act on that control's
        // marker or selection instead of reaching the general selection delete below.
        if (focus is AudioClipView audioClip && e.Key is Key.Delete or Key.Back) { audioClip.DeleteMarker(); e.Handled = true; return; }
        if (focus is SessionEnvelopeCanvas sessionEnvelope && e.Key is Key.Delete or Key.Back) { vm.SessionEnvelope.DeleteSelected(); e.Handled = true; return; }

        // Modifier chords run here, unless an exported native menu already owns
        // the command-modifier gesture.
        if (vm.KeyCommands.Match(e.Key, e.KeyModifiers,
                text => !KeyCommands.IsPlain(text) &&
                        (!NativeMenu.GetIsNativeMenuExported(HostWindow) || !KeyCommands.HasCommandModifier(text))) is { } wheelCommand)
        {
            // Marking the chord handled here keeps it from matching again in the plain-key checks
            // further down.
            wheelCommand.Run();
            e.Handled = true;
            return;
        }

        // Controls that own their own keys skip the virtual keyboard and arrow navigation.
        var takesVirtualKeyboard = focus is DragNumberBox or SendKnob or ParameterBar or TempoLane
            or INumericEntryTarget;

        // On macOS, Ctrl+C / Ctrl+V still reach Copy / Paste while those commands
        // keep their default gestures.
        if (IsMac && e.KeyModifiers == KeyModifiers.Control && e.Key is Key.C or Key.V &&
            vm.KeyCommands.GestureText(e.Key == Key.C ? "edit.copy" : "edit.paste") ==
                (e.Key == Key.C ? "Mod+C" : "Mod+V"))
        {
            // Reached only while copy and paste still carry their default Mod+ gestures, so
            // rebinding either command disables this Ctrl route for it.
            vm.KeyCommands.Find(e.Key == Key.C ? "edit.copy" : "edit.paste")!.Run();
            e.Handled = true;
            return;
        }

        // Piano roll, step grid, the arrangement's inline step row and the audio
        // clip's VariAudio keys own the computer keyboard.
        var lanes = focus as ArrangementLanes;
        // Note-editing surfaces keep letter keys for themselves, and this flag is later used to
        // stop arrows and Delete from acting globally while they have focus.
        var ownsNoteKeys = focus is PianoRoll or PatternStepGrid ||
                  (lanes?.InlineKeyboardActive ?? false) ||
                  (focus as AudioClipView)?.VariAudioKeysActive == true;

        // True when the browser itself or any control inside it has focus. It stops Up/Down from
        // moving the track selection while the browser owns focus.
        var browserFocused = focus is Visual focusedVisual &&
                             (ReferenceEquals(focusedVisual, Browser) || Browser.IsVisualAncestorOf(focusedVisual));

        // Depends on pointer hover, not focus: hovering the browser or its zone makes the arrows
        // navigate it, unless a numeric control or note editor holds the keys.
        var onBrowser = (((InputElement)Browser).IsPointerOver || ((InputElement)BrowserZone).IsPointerOver)
                        && !takesVirtualKeyboard
                        && !ownsNoteKeys;

        var mods = e.KeyModifiers;
        // Escape closes one overlay per press in a fixed priority: the expanded device first, then
        // hot swap, then the modulation-mapping source.
        if (vm.ExpandedDevice != null && e.Key == Key.Escape && FocusManager?.GetFocusedElement() is not TextBox)
        {
            vm.ExpandedDevice = null;
            e.Handled = true;
            return;
        }

        if (vm.HotSwap != null && e.Key == Key.Escape)
        {
            vm.HotSwap = null;
            e.Handled = true;
            return;
        }

        if (vm.ModulationMapSource is not null && e.Key == Key.Escape)
        {
            vm.ModulationMapSource = null;
            e.Handled = true;
            return;
        }

        // While transitions are being auditioned, plain keys drive the audition.
        if (vm.IsAuditioningTransitions && mods == KeyModifiers.None && !takesVirtualKeyboard)
        {
            // Command ids are looked up at run time. If Find returns null, nothing runs but the
            // key is still consumed.
            string? transitionCommand = e.Key switch
            {
                Key.Escape => "transport.auditionStop",
                Key.Left => "transport.auditionPrevious",
                Key.Right => "transport.auditionNext",
                Key.G => "transport.auditionGenerate",
                Key.R => "transport.auditionReplay",
                Key.K => "transport.auditionMarkOk",
                Key.W => "transport.auditionMarkWeak",
                _ => null
            };
            if (transitionCommand is not null)
            {
                vm.KeyCommands.Find(transitionCommand)?.Run();
                e.Handled = true;
                return;
            }
        }

        // Drum-rack similarity audition: plain keys commit, step through or cancel it.
        if (vm.IsAuditioningPad && mods == KeyModifiers.None && !takesVirtualKeyboard)
        {
            var command = e.Key switch
            {
                Key.Return => "drumrack.auditionCommit",
                Key.Right => "drumrack.auditionNext",
                Key.Left => "drumrack.auditionPrevious",
                Key.Escape => "drumrack.auditionCancel",
                _ => null
            };
            if (command is not null)
            {
                vm.KeyCommands.Find(command)?.Run();
                // Only cancel also clears the browser's similarity results; commit and stepping
                // leave them in place.
                if (command == "drumrack.auditionCancel")
                    vm.Browser.ClearSimilarity();
                e.Handled = true;
                return;
            }
        }

        // MIDI Map Mode — Escape toggles it; Backspace / Delete removes the pointed
        // control's binding.
        if (vm.MidiMapMode && mods == KeyModifiers.None)
        {
            if (e.Key == Key.Escape)
            {
                vm.ToggleMidiMapMode();
                e.Handled = true;
                return;
            }

            // The key is consumed only when UnmapLearnTarget reports that it removed a binding.
            // Otherwise it falls through to the general delete handling below.
            if (e.Key is Key.Back or Key.Delete && vm.UnmapLearnTarget())
            {
                e.Handled = true;
                return;
            }
        }

        // These three bindings are matched before the computer keyboard, so they still work on
        // keys that would otherwise play notes.
        if (vm.KeyCommands.Match(e.Key, mods, KeyCommands.IsPlain) is { Id: "view.channelSettings" or "view.instrumentEditor" or "view.mixerWindow" } pluginChord)
        {
            pluginChord.Run();
            e.Handled = true;
            return;
        }

        // Detail-view zoom chords act only while the detail view has focus and a clip is shown.
        if (_detailFocused && vm.ShowClip &&
            vm.KeyCommands.Match(e.Key, mods, KeyCommands.IsPlain) is { Id: "zoom.in" or "zoom.out" or "zoom.full" } zoomChord)
        {
            zoomChord.Run();
            e.Handled = true;
            return;
        }

        // Clips/Envelopes toggle, unless a numeric control owns the keys.
        if (!takesVirtualKeyboard && vm.KeyCommands.Match(e.Key, mods, KeyCommands.IsPlain) is { Id: "edit.toggleClips" } toggleChord)
        {
            toggleChord.Run();
            e.Handled = true;
            return;
        }

        // Only unmodified or Shift keys other than Space reach the MIDI keyboard. When KeyDown
        // claims the key and yields a (pitch, velocity) pair, a noteOn is sent. When it yields
        // none, the keyboard's status text is shown instead, and the key is consumed either way.
        if (vm.ComputerKeyboard && mods is KeyModifiers.None or KeyModifiers.Shift
            && e.Key != Key.Space
            && vm.KeyboardMidi.KeyDown(e.PhysicalKey, out var note))
        {
            if (note is { } n) vm.Execute("midi.noteOn",
                new JsonObject { ["pitch"] = n.Item1, ["velocity"] = n.Item2 });
            else vm.InfoText = vm.KeyboardMidi.Status;
            e.Handled = true;
            return;
        }

        // Any other plain-key binding runs ahead of the built-in keys below.
        if (vm.KeyCommands.Match(e.Key, mods, KeyCommands.IsPlain) is { } plainChord)
        {
            plainChord.Run();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Back or Key.Delete:
            {
                if (focus is SessionEnvelopeCanvas || takesVirtualKeyboard || ownsNoteKeys || vm.AutomationMode && focus is ArrangementLanes)
                    break; // Timeline canvas handles it
                // Command+Shift deletes the selected span of time; any other modifier combination
                // deletes the current selection.
                if (mods == (KeyCommands.CommandKey | KeyModifiers.Shift)) // delete a selected passage of time
                    vm.Execute("edit.deleteTime");
                else
                    DeleteSelection(vm);
                e.Handled = true;
                break;
            }
            // Over the browser, Up moves the browser selection. Otherwise it selects the previous
            // track (-1), unless the browser has focus, in which case the key is left unhandled.
            case Key.Up when !takesVirtualKeyboard && !ownsNoteKeys && mods == KeyModifiers.None:
                if (onBrowser)
                {
                    Browser.NavigateUp();
                    e.Handled = true;
                }
                else if (!browserFocused)
                {
                    vm.SelectAdjacentTrack(-1);
                    e.Handled = true;
                }

                break;
            // Mirrors Up, moving the browser selection down or selecting the next track (+1).
            case Key.Down when !takesVirtualKeyboard && !ownsNoteKeys && mods == KeyModifiers.None:
                if (onBrowser)
                {
                    Browser.NavigateDown();
                    e.Handled = true;
                }
                else if (!browserFocused)
                {
                    vm.SelectAdjacentTrack(1);
                    e.Handled = true;
                }

                break;
            // Zooms by a factor of 1.5, while minus applies 1/1.5 ≈ 0.667, so one press of each
            // restores the original zoom.
            case Key.Add or Key.OemPlus when mods == KeyModifiers.None:
                ZoomHorizontal(vm, 1.5);
                e.Handled = true;
                break;
            case Key.Subtract or Key.OemMinus when mods == KeyModifiers.None:
                ZoomHorizontal(vm, 1.0 / 1.5);
                e.Handled = true;
                break;
        }
    }

    private void OnWindowKeyUp(object? sender, KeyEventArgs e)
    {
        // Forwards to the active workspace view under the same rule as key-down, so notes are
        // released by the view that started them.
        if (!_embeddedProject && Workspace?.Active.View is { } active && !ReferenceEquals(active, this)) { active.OnWindowKeyUp(sender, e); return; }
        if (ViewModel is not { } vm || !vm.ComputerKeyboard)
            return;
        // KeyUp yields a pitch only for keys the MIDI keyboard is sounding. The noteOff carries
        // just that pitch, and other keys are left unhandled.
        if (vm.KeyboardMidi.KeyUp(e.PhysicalKey) is { } note)
        {
            vm.Execute("midi.noteOff", new JsonObject { ["pitch"] = note });
            e.Handled = true;
        }
    }

    /// <summary>
    /// Entering full screen stores the current window state, and leaving restores it, so a
    /// maximized window returns to maximized after two toggles.
    /// </summary>
    public void ToggleFullScreen()
    {
        if (HostWindow.WindowState == WindowState.FullScreen)
        {
            HostWindow.WindowState = _beforeFullScreen;
        }
        else
        {
            _beforeFullScreen = HostWindow.WindowState;
            HostWindow.WindowState = WindowState.FullScreen;
        }
    }
}
