/*
 * Code-behind for a mixer panel: a button hides it through MainViewModel, the strip refits when
 * its scroll area resizes, and dragging the top handle sets MixerPanelHeight, saving settings on
 * release.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class MixerFlyout : UserControl {
	Point? _press;
	double _startHeight;

	public MixerFlyout() {
		InitializeComponent();
		MixerScroll.SizeChanged += (_, e) => MixerStrip.SetFitHeight(MixerScroll, e.NewSize.Height);
		CloseMixerButton.Click += (_, _) => {
			if (DataContext is MainViewModel vm)
				vm.ShowMixer = false;
		};

		// Drag the top edge to resize the panel.
		ResizeHandle.PointerPressed += (_, e) => {
			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				return;
			// Measured against the parent, so the reference point stays still while the panel
			// itself resizes.
			_press = e.GetPosition(Parent as Visual ?? this);
			_startHeight = Bounds.Height;
			e.Pointer.Capture(ResizeHandle);
			e.Handled = true;
		};
		ResizeHandle.PointerMoved += (_, e) => {
			if (_press is not { } origin || DataContext is not MainViewModel vm)
				return;
			// Dragging up lowers Y and grows the panel: start 200, press at Y 500, pointer at 450
			// gives 250.
			vm.MixerPanelHeight = _startHeight + origin.Y - e.GetPosition(Parent as Visual ?? this).Y;
			e.Handled = true;
		};
		ResizeHandle.PointerReleased += (_, e) => {
			if (_press is null)
				return;
			_press = null;
			e.Pointer.Capture(null);
			if (DataContext is MainViewModel vm2)
				vm2.SaveSettings();
			e.Handled = true;
		};
		// Clearing _press makes later moves and the release handler do nothing, so no save occurs.
		ResizeHandle.PointerCaptureLost += (_, _) => _press = null;
	}
}
