using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>The impulse chooser's state: the device, its chooser button and the load handler.</summary>
    private sealed partial class ImpulseChooser
    {
        public DeviceBoxViewModel box = null!;
        public Button chooser = null!;
        private EventHandler<RoutedEventArgs>? dss;

        /// <summary>The factory impulses are grouped in the menu by where each is filed (Rooms, Halls…).</summary>
        private static string FactoryGroupOf(ConvolutionImpulse.Factory factory) => factory.Category;

        /// <summary>The chooser's label: the factory impulse's name, or the loaded file's name.</summary>
        internal string CurrentName()
        {
            string reference;
            try { reference = box.Owner.Session.ConvolutionReference(box.TrackId, box.DeviceId); }
            catch (ArgumentException) { return ""; }
            return ConvolutionImpulse.FindFactory(reference)?.Name ?? System.IO.Path.GetFileName(reference);
        }

        /// <summary>Picks an impulse file and loads it into the device; a cancelled picker loads nothing.</summary>
        internal async Task LoadFileAsync()
        {
            IStorageProvider? storage = TopLevel.GetTopLevel(chooser)?.StorageProvider;
            if (storage == null) return;
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load Impulse Response",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Audio files")
                    {
                        Patterns = ConvolutionImpulse.FileExtensions.Select(ext => "*" + ext).ToArray(),
                    },
                ],
            });
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
                ImpulseDisplay.LoadFile(box, path);
        }
    }
}
