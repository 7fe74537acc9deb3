/*
 * Holds the editing state behind several effect device panels, and rebuilds each panel's controls
 * when its view changes. A panel keeps a PanelBuilder `b`, which reads parameter values and makes
 * the controls bound to parameter names. Most panels also keep a host ContentControl whose Content
 * is replaced whole on each switch. Tab and button callbacks call back into the Show/Rebuild
 * methods, so the tabs are rebuilt too and always reflect the current flags. Device commands go
 * through `box.Owner.Execute` as a command name plus a JSON object carrying trackId and deviceId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
  // The shapes pair (Attack and Sustain) of the band being edited, or the single shape below the
  // band count that gives each band its own pair.
  private sealed partial class ShapePanel
  {
    /// <summary>
    /// Replaces `shape.Content` whole on each call. A band tab click stores the new index and calls
    /// this method again, so the knobs and toggles are rebuilt under that band's parameter names.
    /// </summary>
    internal void RebuildShape()
    {
      if (!ShapesPair())
        shape.Content = b.Section("Shape", PanelBuilder.V(3,
          b.Spacer(6),
          PanelBuilder.H(3, b.Large("attack",  "Attack",  60), b.Large("sustain", "Sustain", 60))), false);
      else
      {
        // Pulls a stale index back inside the current band count. For example, with band 3 (the
        // fourth band) selected and the count dropped to 2, band becomes 1 and the prefix "band2".
        band = Math.Min(band, BandCount() - 1);
        // Parameter names are one-based while `band` is zero-based, so band 0 edits
        // "band1_attack", "band1_sustain" and the like.
        string prefix = $"band{band + 1}";

        shape.Content = b.Section(null, PanelBuilder.V(3,
          b.Tabs(Enumerable.Range(1, BandCount()).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray(),
                 ()  => band, i => { band = i; RebuildShape(); }, 30),
          PanelBuilder.H(3, b.Knob(prefix + "_attack", "Attack", 54), b.Knob(prefix + "_sustain", "Sustain", 54)),
          PanelBuilder.H(2, b.Toggle(prefix + "_mute", "M", 26), b.Toggle(prefix + "_solo", "S", 26),
                            b.Toggle(prefix + "_bypass", "Bypass", 54))), false);
      }
    }

    /// <summary>
    /// True only when BandCount is 3 or more; with 2 bands it is false.
    /// </summary>
    internal bool ThreePlus() => BandCount() >= 3;
    internal bool FourPlus() => BandCount() >= 4;
  }

  // The Stereo Imager: which band its width and balance are edited in, or the Global tab for the
  // whole output.
  private sealed class StereoImagerPanel
  {
    public PanelBuilder b = null!;
    /// <summary>
    /// When set, the Global section is shown and the tab getter reports -1. `selected` is left
    /// untouched, so returning to a band restores the last one edited.
    /// </summary>
    public bool @global;
    public int selected;
    /// <summary>
    /// Optional, so it is invalidated with `?.`. AfterRestore, however, requires it to have been
    /// assigned.
    /// </summary>
    public ImagerBandDisplay? display;
    public ContentControl host = null!;
    public DeviceBoxViewModel box = null!;

    /// <summary>
    /// The count comes from the "bands" parameter, passed through StereoImagerLayout.BandCountOf,
    /// with 3 given as the second argument to Value.
    /// </summary>
    internal int BandCount() => StereoImagerLayout.BandCountOf(b.Value("bands", 3));

    // The band tabs heading either section, and a Global tab for the whole-output one.
    internal Control BandTabs()
    {
      // The getter yields -1 while Global is shown, so no numbered tab matches. A click goes to
      // ShowBand, which rebuilds the host and with it fresh tabs.
      Control tabs = b.Tabs(Enumerable.Range(1, BandCount()).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray(),
             ()  => @global ? -1 : selected,
             i   => { ShowBand(i); display?.InvalidateVisual(); }, 22);

      Button globalTab = new()
      {
        Content = "Global", Width = 48,
        Classes = { "liveTab", "blue" }
      };
      // This is set once, when the tabs are built. It stays correct because every ShowGlobal or
      // ShowBand call builds new tabs.
      globalTab.Classes.Set("on", @global);
      globalTab.Click += (_, _) => ShowGlobal();

      return PanelBuilder.H(4, tabs, globalTab);
    }

    internal void ShowGlobal()
    {
      // Must be set before BandTabs() runs below, or the new Global tab would be built without its
      // "on" class.
      @global         = true;
      b.Selected(-1);
      display?.InvalidateVisual();

      host.Content = b.Section(null, PanelBuilder.V(3,
        BandTabs(),
        PanelBuilder.H(3, b.Toggle("mono_bass", "Mono Bass", 62), b.Box("mono_freq", "Below", 52),
                          PanelBuilder.V(1, b.Spacer(12), b.Segments("mono_slope", 3, 34, new[] { "6", "12", "24" }, null, 16))),
        PanelBuilder.H(1, b.Small("in_mid", "In Mid", 42), b.Small("in_side", "In Side", 42),
                          b.Small("out_mid", "Out Mid", 42), b.Small("out_side", "Out Side", 42),
                          b.Small("output", "Output", 42), b.Small("mix", "Mix", 42)),
        PanelBuilder.H(2, b.Toggle("swap", "Swap", 44), b.Toggle("invert_l", "Inv L", 44),
                          b.Toggle("invert_r", "Inv R", 44))), false);
    }

    /// <summary>
    /// Clamps the request to the current bands (asking for band 5 with 3 bands selects index 2),
    /// notifies the builder and display, then rebuilds the section under one-based names from
    /// StereoImagerLayout.Param.
    /// </summary>
    internal void ShowBand(int band)
    {
      @global         = false;
      selected        = Math.Clamp(band, 0, BandCount() - 1);
      b.Selected(selected);
      display?.InvalidateVisual();

      int n = selected + 1;
      string P(string field) => StereoImagerLayout.Param(n, field);

      // Reset this one band back to its defaults.
      Button reset = new()
      {
        Content = Icons.Make(IconKind.Reset, 9, null), Width = 20, Height = 16,
        Padding = new Thickness(0), Classes = { "liveTab" }
      };

      ToolTip.SetTip(reset, $"Reset band {n}");
      Hint.SetText(reset, $"Reset band {n}: all its controls back to their defaults.");
      // Sends the one-based band number, the same n used in the tooltip and hint text.
      reset.Click += (_, _) => box.Owner.Execute("imager.resetBand", new JsonObject
      {
        ["trackId"]  = box.TrackId,
        ["deviceId"] = box.DeviceId,
        ["band"]     = n
      });

      // The Time control is conditioned on stereo_mode being at least 0.5, which is the second
      // segment ("Haas"). stereo_mode is also listed in the array passed with that condition.
      host.Content = b.Section(null, PanelBuilder.V(3,
        PanelBuilder.H(4, BandTabs(), reset, b.Toggle(P("solo"), "Solo", 36), b.Toggle(P("mute"), "Mute", 36)),
        PanelBuilder.H(3,
          PanelBuilder.V(3, b.Knob(P("width"), "Width", 62), b.Toggle(P("mono_safe"), "Mono Safe", 62)),
          PanelBuilder.V(3, PanelBuilder.H(1, b.Small(P("mid"), "Mid", 40), b.Small(P("side"), "Side", 40)),
                            PanelBuilder.H(1, b.Small(P("rotation"), "Rotate", 40), b.Small(P("balance"), "Balance", 40))),
          PanelBuilder.V(3, b.Caption("Stereoize"), b.Segments(P("stereo_mode"), 2, 46, new[] { "Allpass", "Haas" }, null, 16),
                            PanelBuilder.H(1, b.Small(P("stereoize"), "Amount", 44),
                                              b.When(b.Small(P("stereo_time"), "Time", 44),
                                                     () => b.Value(P("stereo_mode"), 0) >= 0.5, new[] { P("stereo_mode") }))))), false);
    }

    /// <summary>
    /// Gives the same result as BandSelection: -1 for Global, otherwise the zero-based band.
    /// </summary>
    internal int DisplaySelected() => @global ? -1 : selected;

    internal void SelectFromDisplay(int i) => ShowBand(i);

    internal int BandSelection() => @global ? -1 : selected;

    /// <summary>
    /// A negative band from the device means the Global view.
    /// </summary>
    internal void FromDevice(int band)
    {
      if (band < 0) ShowGlobal(); else ShowBand(band);
    }

    /// <summary>
    /// Rebuilds from the kept flag and index, without changing them. Uses `display!`, so the
    /// display must be set before this is called.
    /// </summary>
    internal void AfterRestore()
    {
      if (@global) ShowGlobal(); else ShowBand(selected);
      display!.InvalidateVisual();
    }
  }

  // The stages: each one's type, amount, bias and level, and the filter beside it.
  private sealed class FurnaceStagePanel
  {
    /// <summary>
    /// Zero-based stage index; stage 0 edits the parameters prefixed "s1".
    /// </summary>
    public int stage;
    public ContentControl host = null!;
    public PanelBuilder b = null!;
    public FurnaceDisplay display = null!;

    internal int Stage() => stage;

    /// <summary>
    /// Replaces the host content with the controls of the current stage, then redraws the display
    /// so it matches.
    /// </summary>
    internal void ShowStage()
    {
      string prefix = $"s{stage + 1}";
      host.Content = b.Section(null, PanelBuilder.V(3,
        PanelBuilder.H(2, b.Toggle(prefix + "_on", "On", 34), b.Choose(prefix + "_type", "", 84)),
        PanelBuilder.H(1, b.Knob(prefix + "_amount", "Amount", 48), b.Small(prefix + "_bias", "Bias", 40),
                          b.Small(prefix + "_level", "Level", 40)),
        PanelBuilder.H(1, b.Choose(prefix + "_filter", "", 64), b.Small(prefix + "_freq", "Freq", 40),
                          b.Small(prefix + "_res", "Res", 40)),
        b.Toggle(prefix + "_post", "Filter After", 124)), false);
      display.InvalidateVisual();
    }

    internal int CurrentStage() => stage;

    /// <summary>
    /// Stores the index without bounds checking, then rebuilds.
    /// </summary>
    internal void SelectStage(int i)
    {
      stage = i;
      ShowStage();
    }

    /// <summary>
    /// Rounds first, so a stored 2.6 counts as routing mode 3.
    /// </summary>
    internal bool RoutingModeThree() => Math.Round(b.Value("routing", 0)) == 3;

    /// <summary>
    /// A value of 0.5 or more counts as synced; FeedbackFree is exactly the opposite.
    /// </summary>
    internal bool FeedbackSynced() => b.Value("fb_sync", 0) >= 0.5;

    internal bool FeedbackFree() => !FeedbackSynced();
  }

  private sealed class AlgorithmPanel
  {
    public PanelBuilder b = null!;

    /// <summary>
    /// Rounds the stored algorithm value before comparing, so 0.4 matches kind 0 and 1.5 matches
    /// kind 2.
    /// </summary>
    internal bool IsAlgorithm(int kind) => Math.Round(b.Value("algorithm", 0)) == kind;

    internal bool NotFirstAlgorithm() => !IsAlgorithm(0);

    internal bool SecondAlgorithm() => IsAlgorithm(1);

    internal bool ThirdAlgorithm() => IsAlgorithm(2);
  }

  // The looper's transport: its action buttons, the octave steps of its speed, and the state shown
  // on them frame by frame.
  private sealed class LooperPanel
  {
    public DeviceBoxViewModel box = null!;
    public PanelBuilder b = null!;
    public Button @record = null!;
    public Button overdub = null!;
    public Button play = null!;
    public Button stop = null!;
    public Button undo = null!;
    public Button twice = null!;
    public Button half = null!;
    public Button toClip = null!;
    public Button multi = null!;

    /// <summary>
    /// Every click sends "looper.action" with the given action string. The button's Name ("Looper_"
    /// plus the action) and its DeviceActionRef DataContext identify the same action.
    /// </summary>
    internal Button ActionButton(string action, object content, double width, string hint, double height = 16)
    {
      Button button = new()
      {
        Content = content, Width = width, Height = height, FontSize = 10,
        Padding = new Thickness(0), Classes = { "liveTab" },
        Name = "Looper_" + action,
        DataContext = new DeviceActionRef(box.TrackId, box.DeviceId, action)
      };
      // Registers the button with MidiMap under the control name "action".
      MidiMap.SetControl(button, "action");
      Hint.SetText(button, hint);
      button.Click += (_, _) => box.Owner.Execute("looper.action", new JsonObject
      {
        ["trackId"]  = box.TrackId,
        ["deviceId"] = box.DeviceId,
        ["action"]   = action
      });
      return button;
    }

    internal void ToClipClicked(object? sender, RoutedEventArgs e)
    {
      box.Owner.Execute("looper.toClip", new JsonObject
      {
        ["trackId"]  = box.TrackId,
        ["deviceId"] = box.DeviceId
      });
    }

    internal void ShiftSpeed(int semitones)
    {
      // Rounds after adding the shift and limits the result to ±36 semitones. For example, 4.4
      // plus 12 gives 16, and 30 plus 12 gives 36.
      double speed = Math.Clamp(Math.Round(b.Value("speed", 0) + semitones), -36, 36);
      box.Owner.Execute("device.setParam", new JsonObject
      {
        ["trackId"]  = box.TrackId,
        ["deviceId"] = box.DeviceId,
        ["param"]    = "speed",
        ["value"]    = speed
      });
    }

    /// <summary>
    /// A positive shift names the button LooperOctaveUp; zero or a negative shift names it
    /// LooperOctaveDown.
    /// </summary>
    internal Button OctaveButton(IconKind icon, int semitones, string hint)
    {
      Button button = new()
      {
        Content = Icons.Make(icon, 10, null), Width = 18, Height = 16,
        Padding = new Thickness(0), Classes = { "liveTab" },
        Name = semitones > 0 ? "LooperOctaveUp" : "LooperOctaveDown"
      };
      Hint.SetText(button, hint);
      button.Click += (_, _) => ShiftSpeed(semitones);
      return button;
    }

    /// <summary>
    /// Refreshes the transport buttons from one display frame; nothing else is kept between frames.
    /// </summary>
    internal void Update(LooperDisplay.Frame f)
    {
      // A pending Waiting state takes precedence over the current one, but only for choosing the
      // multi button's icon and label below.
      LooperState shown = f.Waiting ?? f.State;

      @record.Classes.Set("on", Lit(LooperState.Recording, f));
      overdub.Classes.Set("on", Lit(LooperState.Overdubbing, f));
      play.Classes.Set("on", Lit(LooperState.Playing, f));
      stop.Classes.Set("on", Lit(LooperState.Stopped, f));

      // An Undo value of 2 relabels the button Redo, and 0 disables it.
      undo.Content   = f.Undo == 2 ? "Redo" : "Undo";
      undo.IsEnabled = f.Undo > 0;

      LooperState state = f.State;
      // The loop actions are enabled only once a loop exists, meaning the looper is neither Empty
      // nor still Recording.
      bool hasLoop = state != LooperState.Empty && state != LooperState.Recording;
      toClip.IsEnabled = hasLoop;
      half.IsEnabled   = hasLoop;
      twice.IsEnabled  = hasLoop;

      (IconKind icon, string text, string style) = shown switch
      {
        LooperState.Empty   => (IconKind.Record, "Record", "record"),
        LooperState.Playing => (IconKind.Plus, "Overdub", "overdub"),
        _                   => (IconKind.Play, "Play", "")
      };

      // The icon, label and style come from the shown state: Empty gives Record, Playing gives
      // Overdub, and any other state gives Play.
      Icons.SetText(multi, icon, text, false, 10);
      multi.Classes.Set("record", style == "record");
      multi.Classes.Set("overdub", style == "overdub");

      bool writing = f.State == LooperState.Recording || f.State == LooperState.Overdubbing;
      // The button lights steadily while recording or overdubbing. While a state is waiting, it
      // follows the frame's Blink flag.
      multi.Classes.Set("on", writing || (f.Waiting.HasValue && f.Blink));
    }
  }

  // The loudness meter's reference track: loading one, clearing it, and resetting the meter.
  private sealed class LoudnessPanel
  {
    public DeviceBoxViewModel box = null!;
    public Button load = null!;
    public LoudnessReferenceDisplay reference = null!;

    /// <summary>
    /// A new object is built on each call, so every command gets its own payload.
    /// </summary>
    internal JsonObject Target() => new()
    {
      ["trackId"]  = box.TrackId,
      ["deviceId"] = box.DeviceId
    };

    internal void ResetClicked(object? sender, RoutedEventArgs e)
    {
      box.Owner.Execute("loudness.reset", Target());
    }

    /// <summary>
    /// Returns without doing anything if the button has no TopLevel or storage provider. If the
    /// picker returns no file, nothing is loaded.
    /// </summary>
    internal async void LoadClicked(object? sender, RoutedEventArgs e)
    {
      IStorageProvider? storage = TopLevel.GetTopLevel(load)?.StorageProvider;
      if (storage == null)
        return;

      IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
      {
        Title          = "Load Reference Track",
        AllowMultiple  = false,
        FileTypeFilter =
        [
          new FilePickerFileType("Audio files")
          {
            // Turns each extension into a glob pattern; an entry ".wav" would become "*.wav".
            Patterns = LoudnessMeterLayout.FileExtensions.Select(ext => "*" + ext).ToArray()
          }
        ]
      });

      if (files.Count > 0)
      {
        // TryGetLocalPath can return null, for example for a file that is not on a local path, and
        // then nothing is loaded.
        string? path = files[0].TryGetLocalPath();
        if (path != null)
          LoudnessReferenceDisplay.LoadFile(box, path);
      }
    }

    internal void ClearClicked(object? sender, RoutedEventArgs e)
    {
      // The clear command is sent only when a reference path is currently set.
      if (reference.Path != null)
        box.Owner.Execute("loudness.clearReference", Target());
    }
  }

  // The Linear Multiband: which band's dynamics are edited, or the Global tab for the whole device.
  private sealed class LinearMultibandPanel
  {
    public PanelBuilder b = null!;
    public DeviceBoxViewModel box = null!;
    public bool @global;
    public int selected;
    public LinearMultibandDisplay? display;
    public LinearMultibandCurveDisplay? curve;
    public ContentControl host = null!;

    /// <summary>
    /// The count comes from the "bands" parameter, passed through
    /// LinearMultibandLayout.BandCountOf, with 3 given as the second argument to Value.
    /// </summary>
    internal int BandCount() => LinearMultibandLayout.BandCountOf(b.Value("bands", 3));

    internal JsonObject Target() => new()
    {
      ["trackId"]  = box.TrackId,
      ["deviceId"] = box.DeviceId
    };

    internal Control BandTabs()
    {
      // A band click redraws both the band display and the curve display after ShowBand has
      // rebuilt the host.
      Control tabs = b.Tabs(Enumerable.Range(1, BandCount()).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray(),
             ()  => @global ? -1 : selected,
             i   => { ShowBand(i); display?.InvalidateVisual(); curve?.InvalidateVisual(); }, 22);

      Button globalTab = new()
      {
        Content = "Global", Width = 48,
        Classes = { "liveTab", "blue" }
      };
      globalTab.Classes.Set("on", @global);
      globalTab.Click += (_, _) => ShowGlobal();

      return PanelBuilder.H(4, tabs, globalTab);
    }

    internal void ShowGlobal()
    {
      // Set before BandTabs() is called below, so the Global tab is built lit.
      @global = true;
      b.Selected(-1);
      display?.InvalidateVisual();
      curve?.InvalidateVisual();

      host.Content = b.Section(null, PanelBuilder.V(3,
        BandTabs(),
        PanelBuilder.H(3, b.Knob("knee", "Knee", 52), b.Knob("lookahead", "Lookahead", 58),
                          PanelBuilder.V(3, b.Spacer(10), b.Toggle("auto_release", "Auto Rel", 58))),
        PanelBuilder.H(1, b.Small("output", "Output", 46), b.Small("mix", "Dry/Wet", 46))), false);
    }

    /// <summary>
    /// Clamps the request to the current bands, then rebuilds the band section under one-based
    /// names from LinearMultibandLayout.Param. Its reset button sends "linmb.resetBand" with that
    /// one-based number.
    /// </summary>
    internal void ShowBand(int band)
    {
      @global  = false;
      selected = Math.Clamp(band, 0, BandCount() - 1);
      b.Selected(selected);
      display?.InvalidateVisual();

      int n = selected + 1;
      string P(string field) => LinearMultibandLayout.Param(n, field);

      Button reset = new()
      {
        Content = Icons.Make(IconKind.Reset, 9, null), Width = 20, Height = 16,
        Padding = new Thickness(0), Classes = { "liveTab" }
      };

      ToolTip.SetTip(reset, $"Reset band {n}");
      Hint.SetText(reset, $"Reset band {n}: all its controls back to their defaults.");
      reset.Click += (_, _) => box.Owner.Execute("linmb.resetBand", new JsonObject
      {
        ["trackId"]  = box.TrackId,
        ["deviceId"] = box.DeviceId,
        ["band"]     = n
      });

      host.Content = b.Section(null, PanelBuilder.V(3,
        PanelBuilder.H(4, BandTabs(), reset),
        PanelBuilder.H(3,
          b.Knob(P("threshold"), "Threshold", 58),
          PanelBuilder.V(3, PanelBuilder.H(1, b.Small(P("ratio"), "Ratio", 40), b.Small(P("range"), "Range", 40),
                                              b.Small(P("gain"), "Gain", 40)),
                            PanelBuilder.H(1, b.Small(P("attack"), "Attack", 40), b.Small(P("release"), "Release", 40),
                                              PanelBuilder.V(1, b.Toggle(P("solo"), "Solo", 40), b.Toggle(P("mute"), "Mute", 40)))),
          PanelBuilder.V(3, b.Spacer(10), b.Toggle(P("bypass"), "Bypass", 46)))), false);

      // The curve is redrawn only after the new section is in place. Only the band display is
      // redrawn before the rebuild.
      curve?.InvalidateVisual();
    }

    internal int DisplaySelected() => @global ? -1 : selected;

    internal void SelectFromDisplay(int i) => ShowBand(i);

    /// <summary>
    /// Clamps `selected` to the current bands, whether or not Global is shown. With selected 4 and
    /// 3 bands, it returns 2.
    /// </summary>
    internal int EditedBand() => Math.Min(selected, BandCount() - 1);

    internal int BandSelection() => @global ? -1 : selected;

    /// <summary>
    /// A negative band from the device switches to the Global view.
    /// </summary>
    internal void FromDevice(int band)
    {
      if (band < 0) ShowGlobal(); else ShowBand(band);
    }

    /// <summary>
    /// Both displays must be assigned before this is called, since they are dereferenced with `!`.
    /// </summary>
    internal void AfterRestore()
    {
      if (@global) ShowGlobal(); else ShowBand(selected);
      display!.InvalidateVisual();
      curve!.InvalidateVisual();
    }

    internal void LearnClicked(object? sender, RoutedEventArgs e)
    {
      // Sends "linmb.learn" with the device's track and device ids.
      box.Owner.Execute("linmb.learn", Target());
    }
  }

  private sealed partial class VolumeModulationPanel
  {
    /// <summary>
    /// Zero-based lane index; only lane 0 can enter the spectrum mode, and then only when vol_mode
    /// is 0.5 or more.
    /// </summary>
    public int lane;
    public PanelBuilder b = null!;
    public ContentControl laneControls = null!;
    public ShaperEditor? editor;
    public StackPanel laneTabs = null!;
    public DeviceBoxViewModel box = null!;
    public Button shapes = null!;

    // Whether the spectrum lane is in its own editing mode.
    internal bool VolumeModulationSpecMode() => lane == 0 && b.Value("vol_mode", 0) >= 0.5;
  }
}
