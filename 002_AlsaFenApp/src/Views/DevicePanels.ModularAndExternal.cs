/*
 * Builds the Avalonia panel for each of a set of built-in devices from a PanelBuilder and the
 * device's view model. Each panel is a horizontal row of sections, and each section is made of
 * nested PanelBuilder.H/V stacks of knobs, choosers, segment bars and toggles, all addressed by
 * parameter id strings. Panels with pages (harmonizer voices, exciter bands, riser layers and
 * effects, modular knob banks) keep the selected index in a captured local. A local Refresh or
 * Build function then refills a host control whenever a tab or button changes that index.
 * Conditional sections go through b.When with a predicate over a parameter value and that
 * parameter's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// Device panels: the controls and displays of each built-in device.
/// </summary>
public static partial class DevicePanels
{
	/// <summary>
	/// Both the tab strip and the display can change the voice, and both go through Select. This
	/// keeps the page in the host matched to the highlighted tab.
	/// </summary>
	private static Control Harmonizer(PanelBuilder b, DeviceBoxViewModel box)
	{
		// Voice indices run from 0 to 3 and match the tab labels "1" to "4". The panel opens on
		// the first voice.
		var voice = 0;
		var host = new ContentControl();
		// Every refresh builds the page of the voice at index voice.
		var voices = new HarmonizerVoices { b = b, host = host };
		// The helper keeps its own copy of the index, so the captured voice must be copied into it
		// before ShowVoice rebuilds the page.
		void Refresh()
		{
			voices.voice = voice;
			voices.ShowVoice();
		}
		// This is the single path for changing the voice: store the index first, then rebuild, so
		// the getters handed to the tabs and display read the new value.
		void Select(int value)
		{
			voice = value;
			Refresh();
		}

		// The display gets a getter rather than a value, so it always reads the current voice. It
		// is linked to the helper after construction because the helper was created first.
		var display = new HarmonizerDisplay(box, () => voice, Select);
		voices.display = display;
		var tabs = b.Tabs(["1", "2", "3", "4"],
			() => voice, Select, 44);
		// Filling the host once here means the middle section has content before any tab is
		// clicked.
		Refresh();
		return PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(display, 150, 96), b.Segments("harmony", 3, 50, ["Fixed", "Scale", "MIDI"]), MidiFrom(b, box, 150)), true),
			b.Section(null, PanelBuilder.V(3, tabs, host), false),
			b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Choose("root", "Key", 50), b.Choose("scale", "Scale", 86)), b.Segments("mode", 2, 69, ["Fast", "HQ"]), b.Toggle("preserve", "Keep Formants", 138)), false),
			b.Section(null, PanelBuilder.V(3, b.Knob("width", "Width", 52), b.Knob("mix", "Dry/Wet", 52)), false));
	}

	// ------------------------------------------------------------------ Modular

	private static Control Modular(PanelBuilder b, DeviceBoxViewModel box)
	{
		// Opens the patch editor for this box, with the button passed along to the editor.
		var editButton = new Button
		{
			Content = "Edit Patch…", Classes = { "liveTab" }, Width = 96, Name = "ModularEditButton",
		};
		Hint.SetText(editButton, "Open the patch editor: add modules and connect them with cables.");
		editButton.Click += (_, _) => ModularEditor.Open(box, editButton);
		var summary = new TextBlock { FontSize = 9, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = 96 };
		// The summary (module and cable counts) is the modular host's: read from the session's
		// patch, refreshed on every session change while the panel is shown.
		var modular = new ModularHost { box = box, summary = summary };
		// The host's own OnChanged is stored in its changed field before Attach is wired to the
		// button.
		modular.changed = modular.OnChanged;
		// The summary is filled right away, so it shows counts before the first session change
		// arrives.
		modular.RefreshSummary();
		// The host's subscription follows the edit button in and out of the visual tree. Leaving
		// the panel therefore also stops summary refreshes.
		editButton.AttachedToVisualTree += modular.Attach;
		editButton.DetachedFromVisualTree += (sender, e) =>
		{
			// On detach the host is released first, and then the patch editor for this box is
			// closed, so it does not stay open once the panel is gone.
			modular.Detach(sender, e);
			ModularEditor.Close(box);
		};
		// Eight macro knobs, macro1 to macro8, laid out in two rows of four.
		var macros = b.Section("Macros", PanelBuilder.V(3,
			PanelBuilder.H(2, b.Knob("macro1", "1", 46), b.Knob("macro2", "2", 46), b.Knob("macro3", "3", 46), b.Knob("macro4", "4", 46)),
			PanelBuilder.H(2, b.Knob("macro5", "5", 46), b.Knob("macro6", "6", 46), b.Knob("macro7", "7", 46), b.Knob("macro8", "8", 46))), false);
		// Only the "modular" type gets a Voice section with voice count and glide. Any other type
		// built by this panel gets an Output section with a Dry/Wet knob instead.
		var output = box.Type == "modular"
			? b.Section("Voice", PanelBuilder.V(3, b.Knob("level", "Level", 54),
				PanelBuilder.H(2, b.Box("voices", "Voices", 54), b.Box("glide", "Glide", 54))), false)
			: b.Section("Output", PanelBuilder.V(3, b.Knob("level", "Level", 54), b.Knob("mix", "Dry/Wet", 54)), false);
		// Patch
		var patch = new List<Control> { editButton };
		// The Generate button is added only for the "modular" type. Other types show just the edit
		// button and the summary.
		if (box.Type == "modular")
		{
			// Generated patch; the previous one comes back with Undo.
			var generate = new Button
			{
				Content = "Generate…", Classes = { "liveTab" }, Width = 96, Name = "ModularGenerateButton",
			};
			Hint.SetText(generate, "Generate a patch by category — subtractive Lead, Bass, Pad, Pluck, Keys or West Coast Bell, "
				+ "Texture, Drone, FX. Each click a new variation; Undo brings the patch back.");
			generate.Click += (_, _) => ModularEditor.Generate(box, generate);
			patch.Add(generate);
		}

		// The summary goes in last, so it sits below the buttons in the Patch column.
		patch.Add(summary);
		// Sections run Patch, Macros, the optional Parameters bank, then Output.
		var sections = new List<Control> { b.Section("Patch", PanelBuilder.V(6, patch.ToArray()), false), macros };
		var params_ = ModularParameters(b, box);
		// A null result means no exposed parameters, and the Parameters section is left out
		// entirely.
		if (params_ != null) sections.Add(params_);
		sections.Add(output);
		return PanelBuilder.H(3, sections.ToArray());
	}

	/// <summary>Exposed patch parameters in banks of 8 knobs, paged with ‹ ›; the chosen bank
	/// is remembered per device.</summary>
	private static Control? ModularParameters(PanelBuilder b, DeviceBoxViewModel box)
	{
		// Keeps only the parameters whose id maps to an exposed slot. Their order here sets the
		// order of the knobs across banks.
		var exposed = box.Parameters.Where(p => Core.Modular.ModularExposed.SlotOf(p.Info.Id) != null).ToList();
		// With nothing exposed there is no bank to page, so the caller omits the section.
		if (exposed.Count == 0) return null;
		// The remembered bank is keyed by track and device, so two devices never share a bank
		// position.
		var key = (box.TrackId, box.DeviceId);
		// Ceiling division into banks of eight: 8 exposed gives (8+7)/8 = 1 bank, and 9 gives
		// (9+7)/8 = 2.
		var pages = (exposed.Count + 7) / 8;
		// An unseen key reads as 0. The clamp pulls a remembered bank back into range if the
		// exposed count has shrunk; for example, a saved 2 with only 2 banks left becomes 1.
		var bank = Math.Clamp(ModularBanks.GetValueOrDefault(key), 0, pages - 1);
		var host = new StackPanel { Spacing = 3 };
		var title = new TextBlock { FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Width = 54, TextAlignment = Avalonia.Media.TextAlignment.Center, Name = "ModularBankText" };
		var previous = new Button { Content = Icons.Make(IconKind.ChevronLeft, 8), Classes = { "tb" }, Width = 18, Height = 16, Padding = new Avalonia.Thickness(0), Name = "ModularBankPrevious" };
		var next = new Button { Content = Icons.Make(IconKind.ChevronRight, 8), Classes = { "tb" }, Width = 18, Height = 16, Padding = new Avalonia.Thickness(0), Name = "ModularBankNext" };
		Hint.SetText(previous, "Previous bank of exposed knobs.");
		Hint.SetText(next, "Next bank of exposed knobs.");
		void Build()
		{
			// Banks are stored 0-based and shown 1-based, so bank 0 of 2 reads "Bank 1 of 2".
			title.Text = $"Bank {bank + 1} of {pages}";
			var start = bank * 8;
			// The last bank may be partial. With 9 exposed, bank 1 starts at 8 and holds one knob.
			var knobs = exposed.Skip(start).Take(8).ToList();
			var controls = new List<Control>();
			// Ceiling division into rows of four: 1 knob gives 1 row and 5 knobs give 2. An empty
			// bank cannot occur here because exposed is non-empty and the bank is clamped.
			var rows = (knobs.Count + 3) / 4;
			for (var row = 0; row < rows; row++)
			{
				var cells = new List<Control>();
				for (var column = 0; column < 4; column++)
				{
					// Cells past the last knob are filled with 46-wide empty borders, so a partial
					// row keeps the column widths of a full one.
					var index = row * 4 + column;
					// The label is the name after its last '·', trimmed, so "Osc · Pitch" shows
					// "Pitch". Without a '·', LastIndexOf gives -1, the slice starts at 0, and the
					// whole name is used.
					cells.Add(index < knobs.Count
							? b.Knob(knobs[index].Info.Id, knobs[index].Name[(knobs[index].Name.LastIndexOf('·') + 1)..].Trim(), 46)
							: new Border { Width = 46 });
				}

				controls.Add(PanelBuilder.H(2, cells.ToArray()));
			}

			// The old rows are removed before the new bank's rows are added, so the bank pages are
			// never stacked.
			host.Children.Clear();
			foreach (var row in controls)
			{
				host.Children.Add(row);
			}
		}

		previous.Click += (_, _) =>
		{
			// Adding pages - 1 before the modulo steps back without going negative: bank 0 of 3
			// gives (0+2)%3 = 2, wrapping to the last bank.
			bank = (bank + pages - 1) % pages;
			// The new bank is saved under the device key before rebuilding, so a rebuilt panel
			// reopens on this bank.
			ModularBanks[key] = bank;
			Build();
		};
		next.Click += (_, _) =>
		{
			// Steps forward and wraps: bank 2 of 3 gives (2+1)%3 = 0. With a single bank, both
			// buttons stay on 0.
			bank = (bank + 1) % pages;
			ModularBanks[key] = bank;
			Build();
		};
		// The first build fills the title and knobs before the section is returned.
		Build();
		return b.Section("Parameters", PanelBuilder.V(3, PanelBuilder.H(2, previous, title, next), host), false);
	}

	// ---------------------------------------------------------------- External

	private static Control ExternalInstrument(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section("MIDI To", PanelBuilder.V(3, b.Choose("midi_output", "Port", 118), b.Box("midi_channel", "Ch", 54)), false),
			b.Section("Audio From", PanelBuilder.V(3, b.Choose("audio_from", "Input", 96), b.Knob("gain", "Gain", 54)), false),
			b.Section("Hardware Latency", PanelBuilder.V(3, b.Box("latency", "Latency", 72), Ping(box)), false));

	/// <summary>
	/// Lays out a send path (output and send gain), a return path (input, return gain and phase
	/// invert), the same latency block as the external instrument, and a final Dry/Wet. The 13-high
	/// spacer lowers the invert toggle next to the Return knob.
	/// </summary>
	private static Control ExternalFx(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section("Audio To", PanelBuilder.V(3, b.Choose("audio_to", "Output", 96), b.Knob("send_gain", "Send", 54)), false),
			b.Section("Audio From", PanelBuilder.V(3, b.Choose("audio_from", "Input", 96),
				PanelBuilder.H(2, b.Knob("return_gain", "Return", 54), PanelBuilder.V(1, b.Spacer(13), b.Toggle("invert_phase", "Ø Invert", 40)))), false),
			b.Section("Hardware Latency", PanelBuilder.V(3, b.Box("latency", "Latency", 72), Ping(box)), false),
			b.Section("Mix", PanelBuilder.V(3, b.Spacer(16), b.Knob("mix", "Dry/Wet", 56)), false));

	// -------------------------------------------------------------------- Tape

	private static Control Tape(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new TapeDisplay(box), 176, 96),
				b.Segments("speed", 4, 44, ["1⅞", "7½", "15", "30"])), true),
			b.Section("Record", PanelBuilder.V(3, b.Large("saturation", "Saturation", 104),
				PanelBuilder.H(2, b.Small("input", "Input", 51), b.Small("bias", "Bias", 51))), false),
			b.Section("Tape", PanelBuilder.V(3, b.Choose("tape", "Tape", 92),
				b.Segments("eq", 2, 45, ["NAB", "IEC"]),
				PanelBuilder.H(2, b.Small("bump", "Bump", 45), b.Small("age", "Age", 45))), false),
			b.Section("Transport", PanelBuilder.V(3,
				PanelBuilder.H(2, b.Small("wow", "Wow", 46), b.Small("wow_rate", "Rate", 46), b.Small("dropouts", "Dropout", 46)),
				PanelBuilder.H(2, b.Small("flutter", "Flutter", 46), b.Small("flutter_rate", "Rate", 46), b.Small("hiss", "Hiss", 46))), false),
			b.Section("Output", PanelBuilder.V(3, b.Toggle("autogain", "Auto Gain", 64),
				b.Knob("output", "Output", 64), b.Knob("mix", "Dry/Wet", 64)), false));

	// ----------------------------------------------------------------- Exciter

	private static Control Exciter(PanelBuilder b, DeviceBoxViewModel box)
	{
		// The host holds the page for the selected band. The helper rebuilds it, and the band
		// count comes from the "bands" parameter.
		var host = new ContentControl();
		// The panel starts on index 3, but Refresh falls back to 0 when the band count read from
		// "bands" rounds to 3 or less.
		var band = 3;
		var bands = new ExciterBands { b = b, host = host };
		void Refresh()
		{
			// The count is rounded to an int and compared with the selected index. With a count of
			// 3, index 3 fails band < count and resets to 0.
			var count = (int)Math.Round(b.Value("bands", 3));
			if (band >= count) band = 0;
			bands.band = band;
			bands.ShowBand();
		}

		// Refresh runs once before the tabs are built, so the host already shows a valid band.
		Refresh();
		// Refresh runs again whenever "bands" changes, so reducing the count cannot leave a tab
		// selected past the last band.
		b.OnParam("bands", Refresh);
		var tabs = b.Tabs(["1", "2", "3", "4"], () => band, value =>
		{
			// The helper may adjust the requested band, so the local index is read back from it
			// afterwards. This keeps the tab getter matched to what is shown.
			bands.SelectBand(value);
			band = bands.band;
		}, 30);
		return PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new ExciterDisplay(box), 250, 112), tabs), true),
			host,
			b.Section("Auto", PanelBuilder.V(3,
				PanelBuilder.H(2, b.Toggle("learn", "Learn", 52), b.Toggle("autogain", "Auto Gain", 70)),
				b.Segments("target", 3, 40, ["Warm", "Bal.", "Bright"]),
				b.Knob("adaptive", "Adaptive", 124)), false),
			b.Section("Output", PanelBuilder.V(3,
				b.Segments("bands", 4, 22, ["1", "2", "3", "4"]),
				PanelBuilder.H(2, b.Small("soften", "Soften", 44), b.Small("width", "Width", 44)),
				PanelBuilder.H(2, b.Small("output", "Output", 44), b.Small("mix", "Dry/Wet", 44)),
				PanelBuilder.H(2, b.Segments("quality", 3, 22, ["2x", "4x", "8x"]), b.Toggle("delta", "Δ", 22))), false));
	}

	// ------------------------------------------------------------------ Mix Space

	private static Control MixSpace(PanelBuilder b) =>
		PanelBuilder.H(3,
			b.Section("Position", PanelBuilder.H(3,
				PanelBuilder.V(4, b.Large("azimuth", "Azimuth", 60), b.Knob("width", "Width", 60)),
				PanelBuilder.V(4, b.Large("distance", "Distance", 60), b.Knob("height", "Height", 60))), false),
			b.Section("Distance", PanelBuilder.V(4,
				PanelBuilder.H(2, b.Small("air", "Air", 50), b.Small("room", "Room", 50)),
				PanelBuilder.H(2, b.Small("reflections", "Reflect.", 50), b.Small("crossover", "Low Mono", 50)),
				PanelBuilder.H(2, b.Toggle("arrival", "Arrival", 50), b.Toggle("on_channel", "Channel", 50))), false));

	/// <summary>
	/// Room controls in two sections, size and width with decay and level, then damping and low
	/// cut. There is no display, so only the builder is needed.
	/// </summary>
	private static Control MixSpaceRoom(PanelBuilder b) =>
		PanelBuilder.H(3,
			b.Section("Room", PanelBuilder.H(3,
				PanelBuilder.V(4, b.Large("size", "Size", 60), b.Knob("width", "Width", 60)),
				PanelBuilder.V(4, b.Large("decay", "Decay", 60), b.Knob("level", "Level", 60))), false),
			b.Section("Tone", PanelBuilder.V(4, b.Knob("damping", "Damping", 60), b.Knob("low_cut", "Low Cut", 60)), false));

	// -------------------------------------------------------------- Phase Align

	private static Control PhaseAlign(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section(null, b.Display(new PhaseAlignDisplay(box), 220, 112), true),
			b.Section("Phase", PanelBuilder.V(3, b.Large("phase", "Phase", 60), b.Knob("delay", "Delay", 60)), false),
			b.Section("Channels", PanelBuilder.V(3, b.Segments("channels", 5, 22, ["St", "L", "R", "M", "S"]),
				PanelBuilder.H(2, b.Toggle("invert_l", "Ø L", 54), b.Toggle("invert_r", "Ø R", 54)),
				PanelBuilder.H(2, b.Toggle("align", "Align", 54), b.Small("align_band", "Band", 54))), false),
			b.Section("Out", PanelBuilder.V(3, PanelBuilder.H(2, b.Small("width", "Width", 44), b.Small("balance", "Bal.", 44)), b.Small("output", "Output", 92)), false));

	// ---------------------------------------------------------- Pitch Correction

	private static Control PitchCorrection(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new PitchCorrectionDisplay(box), 200, 96),
				b.Segments("key", 3, 64, ["Project", "Custom", "Chrom."])), true),
			b.When(b.Section("Key", PanelBuilder.V(3, b.Choose("root", "Root", 92), b.Choose("scale", "Scale", 92)), false),
				() => (int)Math.Round(b.Value("key", 0)) == 1, "key"),
			b.Section("Correction", PanelBuilder.V(3, b.Large("speed", "Speed", 126),
				PanelBuilder.H(1, b.Small("humanize", "Human.", 41), b.Small("flex", "Flex", 41), b.Small("amount", "Amount", 41))), false),
			b.Section("Voice", PanelBuilder.V(3,
				PanelBuilder.H(2, b.Small("transpose", "Transp.", 44), b.Small("formant", "Formant", 44), b.Small("mix", "Dry/Wet", 44)),
				PanelBuilder.H(2, b.Box("reference", "A4 Hz", 56), b.Toggle("preserve", "Formants", 70)),
				b.Segments("mode", 2, 64, ["Fast", "HQ"])), false));

	// ------------------------------------------------------------------- EQ tube

	private static Control TubeEq(PanelBuilder b, DeviceBoxViewModel box)
	{
		// These are the parameter ids the tube curve display is given together with TubeResponse.
		string[] ids =
		[
			"low_freq", "low_boost", "low_atten", "high_freq", "high_boost", "high_bw", "atten_freq", "high_atten",
			"mid_on", "mid_low_freq", "mid_low", "mid_dip_freq", "mid_dip", "mid_high_freq", "mid_high", "output",
		];
		// The Mid section is shown only while mid_on reads 0.5 or more, so turning on the Mid
		// toggle in the first section reveals it.
		return PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new EqCurveDisplay(box,
					VintageEqLayout.TubeResponse, ids, null, 18), 170, 92),
				PanelBuilder.H(2, b.Small("drive", "Tube", 52), b.Small("output", "Output", 52), b.Toggle("mid_on", "Mid", 50))), true),
			b.Section("Low", PanelBuilder.V(3, b.Choose("low_freq", "Freq", 92), PanelBuilder.H(2, b.Knob("low_boost", "Boost", 45), b.Knob("low_atten", "Atten", 45))), false),
			b.Section("High", PanelBuilder.V(3, PanelBuilder.H(2, b.Choose("high_freq", "Freq", 58), b.Choose("atten_freq", "Atten Sel", 58)), PanelBuilder.H(1, b.Small("high_boost", "Boost", 38), b.Small("high_bw", "Bandw.", 38), b.Small("high_atten", "Atten", 38))), false),
			b.When(b.Section("Mid", PanelBuilder.V(3, PanelBuilder.H(1, b.Choose("mid_low_freq", "Low", 44), b.Choose("mid_dip_freq", "Dip", 44), b.Choose("mid_high_freq", "High", 44)), PanelBuilder.H(1, b.Small("mid_low", "Peak", 44), b.Small("mid_dip", "Dip", 44), b.Small("mid_high", "Peak", 44))), false),
				() => b.Value("mid_on", 0) >= 0.5, "mid_on"));
	}

	// ------------------------------------------------------------------- EQ air

	private static Control AirEq(PanelBuilder b, DeviceBoxViewModel box)
	{
		// One draggable gain handle per air band, placed at the band's frequency (at least 20 Hz),
		// ranging from -10 to +10.
		var handles = VintageEqLayout.AirBellIds.Select((id, i) => new EqCurveDisplay.GainHandle(() => Math.Max(20.0, VintageEqLayout.AirBellHz[i]), id, -10, 10)).ToList();
		// The curve display gets the air bell ids plus air, air_freq and output, and draws the air
		// response with one drag handle per bell. The 23-wide border indents the first knob row
		// against the second.
		return PanelBuilder.H(3,
			b.Section(null, b.Display(new EqCurveDisplay(box,
					(read, hz) => VintageEqLayout.AirResponse(read, hz),
					[.. VintageEqLayout.AirBellIds, "air", "air_freq", "output"], handles, 16), 200, 112), true),
			b.Section("Bands", PanelBuilder.V(2,
				PanelBuilder.H(4, new Border { Width = 23 }, b.Knob("low", "40 Hz", 50), b.Knob("mid", "650 Hz", 50), b.Knob("air", "Air Gain", 54)),
				PanelBuilder.H(4, b.Knob("sub", "Sub", 50), b.Knob("low_mid", "160 Hz", 50), b.Knob("high", "2.5 kHz", 50), b.Choose("air_freq", "Air kHz", 62))), false),
			b.Section("Out", b.Small("output", "Output", 50), false));
	}

	// -------------------------------------------------------- Vintage compressor

	private static Control VintageCompressor(PanelBuilder b, DeviceBoxViewModel box) =>
		PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new VintageCompressorDisplay(box), 190, 104),
				b.Segments("model", 5, 37, ["VCA", "FET", "Opto", "Mu", "Tube"])), true),
			b.Section("Dynamics", PanelBuilder.V(3, PanelBuilder.H(3, b.Large("threshold", "Threshold", 60), b.Large("ratio", "Ratio", 60)),
				b.When(b.Toggle("all_buttons", "All Buttons", 124),
					() => { var model = b.Value("model", 0); return model >= 0.5 && model < 1.5; }, "model")), false),
			b.Section("Time", PanelBuilder.V(3, PanelBuilder.H(2, b.Knob("attack", "Attack", 54), b.Knob("release", "Release", 54)), b.Toggle("auto_release", "Auto", 110)), false),
			b.Section("Output", PanelBuilder.V(3, PanelBuilder.H(2, b.Small("drive", "Drive", 44), b.Small("sc_hpf", "SC HPF", 44), b.Small("makeup", "Makeup", 44)),
				PanelBuilder.H(2, b.Small("mix", "Dry/Wet", 66), b.Small("output", "Output", 66))), false));

	// ------------------------------------------------------------------ Riser

	// Type picks Rise, Fall, Rise-and-Fall or Hit; the sound layers and the effects sit one per tab.
	private static Control Riser(PanelBuilder b, DeviceBoxViewModel box)
	{
		// The layer and effect tabs each keep their own index, so switching one does not change
		// the other.
		var layer = 0;
		var fx = 0;
		var layerHost = new ContentControl();
		var fxHost = new ContentControl();
		// The layer and effect pages are the generator's: noise, tone, roll and hit; motion and space.
		var pages = new GeneratorPages { b = b, layerHost = layerHost, fxHost = fxHost };
		// Both refresh functions pass the captured index to the page helper, which fills its
		// matching host.
		void RefreshLayer() => pages.SelectLayer(layer);
		void RefreshFx() => pages.SelectFx(fx);
		// Both hosts are filled before the panel is returned, so each tab section opens on its
		// first page.
		RefreshLayer();
		RefreshFx();
		return PanelBuilder.H(3,
			b.Section(null, PanelBuilder.V(3, b.Display(new RiserDisplay(box), 236, 96),
				PanelBuilder.H(3, b.Segments("type", 4, 44, ["Rise", "Fall", "R-F", "Hit"]), b.Toggle("sync", "Sync", 40))), true),
			b.Section("Shape", PanelBuilder.V(3, PanelBuilder.H(2, b.Large("energy", "Energy", 56), PanelBuilder.V(2, b.Box("bars", "Bars", 52), b.Box("seconds", "Free", 52))),
				PanelBuilder.H(1, b.Small("curve", "Curve", 40), b.Small("fade", "Fade", 40), b.Small("release", "Rel.", 40)),
				b.Toggle("oneshot", "One Shot", 112)), false),
			b.Section(null, PanelBuilder.V(3, b.Tabs(["Noise", "Tone", "Roll", "Hit"], () => layer, value =>
			{
				// The index is stored before the refresh so the tab getter and the shown page
				// agree.
				layer = value;
				RefreshLayer();
			}, 37), layerHost), false),
			b.Section(null, PanelBuilder.V(3, b.Tabs(["Motion", "Space"], () => fx, value =>
			{
				fx = value;
				RefreshFx();
			}, 66), fxHost), false));
	}
}
