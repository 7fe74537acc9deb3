/*
 * Shows the owner window's native folder, save or open picker for an action-macro dialog request
 * and returns the chosen item's local path, or null when nothing is chosen. The request's type
 * picks the picker, and any type other than Folder or SaveFile gets the open-file picker, filtered
 * by the request's filter name. Each branch first checks that the window's storage provider offers
 * that picker and throws InvalidOperationException if it does not.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Filter is read only by the open-file picker, FileName and Extension only by the save picker;
/// Title is shown by all three.
/// </summary>
internal sealed record ActionMacroDialogRequest(ActionMacroDialogType Type, string Title,
    string Filter = "any", string? FileName = null, string? Extension = null);

internal sealed class StorageActionMacroDialogs(Window owner) : IActionMacroDialogs
{
    public async Task<string?> ShowAsync(ActionMacroDialogRequest request)
    {
        var storage = owner.StorageProvider;
        if (request.Type == ActionMacroDialogType.Folder)
        {
            if (!storage.CanPickFolder) throw new InvalidOperationException("Folder selection is unavailable.");
            var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = request.Title,
                AllowMultiple = false,
            });
            // With single selection only the first folder matters; TryGetLocalPath yields null for
            // an item that has no local file-system path.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }
        if (request.Type == ActionMacroDialogType.SaveFile)
        {
            if (!storage.CanSave) throw new InvalidOperationException("Save dialog is unavailable.");
            var extension = request.Extension!;
            var saved = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = request.Title,
                SuggestedFileName = request.FileName,
                DefaultExtension = extension,
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(extension.ToUpperInvariant())
                    {
                        // The single file type offered is labelled with the extension in upper
                        // case, e.g. wav gives a WAV choice matching *.wav.
                        Patterns = ["*." + extension],
                    },
                ],
            });
            return saved?.TryGetLocalPath();
        }
        if (!storage.CanOpen) throw new InvalidOperationException("Open dialog is unavailable.");
        // Filter names other than audio and midi, including the default any, fall back to a filter
        // that matches every file.
        var formats = request.Filter switch
        {
            "audio" => new FilePickerFileType("Audio")
            {
                Patterns = ["*.wav", "*.aif", "*.aiff", "*.flac", "*.mp3", "*.ogg"],
            },
            "midi" => new FilePickerFileType("MIDI / Clip")
            {
                Patterns = ["*.mid", "*.midi", "*.ndclip"],
            },
            _ => new FilePickerFileType("All files") { Patterns = ["*"] },
        };
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = request.Title,
            AllowMultiple = false,
            FileTypeFilter = [formats],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
