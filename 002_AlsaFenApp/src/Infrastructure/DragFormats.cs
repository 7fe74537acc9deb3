/*
 * Defines the payloads carried by in-app drags and one typed in-process data format per payload
 * kind. It also provides helpers to start a drag and to read audio file paths from a drop. A drag
 * packs one typed item, which also carries a text label, into a DataTransfer. A drop handler reads
 * the value back using the same static format instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Infrastructure;

public sealed record ProjectTabDrag(string TabId, long Generation);
public sealed record ProjectTrackDrag(DawSession Source,
    IReadOnlyList<ulong> TrackIds)
{
    /// <summary>
    /// A property initializer runs once when the record is built, so this keeps the session's
    /// generation from that moment rather than following later changes.
    /// </summary>
    public long Generation { get; } = Source.ProjectGeneration;
}

public sealed record LibraryClipDrag(ulong TrackId, ulong ClipId,
    bool WithChannel)
{
    /// <summary>
    /// Not a constructor parameter, so creators must set Source in an initializer. Otherwise it
    /// stays null despite the non-nullable type.
    /// </summary>
    public DawSession Source { get; init; } = null!;
}

public sealed record ArrangementClipDrag(ulong TrackId, ulong ClipId)
{
    public DawSession Source { get; init; } = null!;
}

public sealed record SessionClipDrag(ulong TrackId, ulong SceneId)
{
    public DawSession Source { get; init; } = null!;
}

/// <summary>
/// In-process drags are not OS clipboard objects. Internal formats are used
/// because dynamic text clipboard formats can disappear on Linux.
/// </summary>
public static class DragFormats
{
    public static readonly DataFormat<ProjectTabDrag> ProjectTab =
        DataFormat.CreateInProcessFormat<ProjectTabDrag>("vibedaw-project-tab");
    public static readonly DataFormat<ProjectClipDrag> ProjectClips =
        DataFormat.CreateInProcessFormat<ProjectClipDrag>(
        "vibedaw-project-clips");
    public static readonly DataFormat<ProjectTrackDrag> ProjectTrack =
        DataFormat.CreateInProcessFormat<ProjectTrackDrag>(
        "vibedaw-project-track");
    public static readonly DataFormat<LibraryClipDrag> LibraryClip =
        DataFormat.CreateInProcessFormat<LibraryClipDrag>(
            "alsafen-library-clip");
    public static readonly DataFormat<ArrangementClipDrag> ArrangementClip =
        DataFormat.CreateInProcessFormat<ArrangementClipDrag>(
            "alsafen-arrangement-clip");
    public static readonly DataFormat<SessionClipDrag> SessionClip =
        DataFormat.CreateInProcessFormat<SessionClipDrag>(
            "alsafen-session-clip");
    public static readonly DataFormat<BrowserItem> BrowserItem =
        DataFormat.CreateInProcessFormat<BrowserItem>("alsafen-browser-item");
    public static readonly DataFormat<DeviceBoxViewModel> Device =
        DataFormat.CreateInProcessFormat<DeviceBoxViewModel>(
            "alsafen-device");
    public static readonly DataFormat<PadViewModel> Pad =
        DataFormat.CreateInProcessFormat<PadViewModel>("alsafen-pad");
    public static readonly DataFormat<InsertSlotViewModel> InsertSlot =
        DataFormat.CreateInProcessFormat<InsertSlotViewModel>(
            "alsafen-insert");
    /// <summary>
    /// Carries a bare string, so what it identifies is known only from this format, not from the
    /// value's type.
    /// </summary>
    public static readonly DataFormat<string> ModularModule =
        DataFormat.CreateInProcessFormat<string>("vibedaw-modular-module");
    /// <summary>Audio file paths. OS file drops arrive separately as
    /// storage items, which <see cref="AudioPaths"/> also accepts.</summary>
    public static readonly DataFormat<string[]> SampleFiles =
        DataFormat.CreateInProcessFormat<string[]>("alsafen-sample-files");

    /// <summary>
    /// A non-empty in-process path list takes precedence, and an empty one falls through. Otherwise
    /// OS-dropped storage items are mapped to local paths, skipping any without one. With neither
    /// present, the result is an empty list.
    /// </summary>
    public static IReadOnlyList<string> AudioPaths(IDataTransfer data) =>
        data.TryGetValue(SampleFiles) is { Length: > 0 } paths ? paths
        : data.TryGetFiles() is { } files
            ? files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList()
            : new List<string>();

    /// <summary>
    /// Starts an internal asynchronous Drag-and-Drop operation. Avalonia's
    /// older DragDrop.DoDragDrop helper is obsolete; DoDragDropAsync is the
    /// awaited API.
    /// </summary>
    public static async Task StartAsync<T>(PointerPressedEventArgs press,
        DataFormat<T> format, T value) where T : class
    {
        // Holds exactly one item, so each drag carries a single payload.
        var transfer = new DataTransfer();
        transfer.Add(CreateItem(format, value));
        // Offers both Move and Copy to the drop target, and the task completes when the drag
        // operation ends.
        await DragDrop.DoDragDropAsync(press, transfer,
            DragDropEffects.Move | DragDropEffects.Copy);
    }

    public static DataTransferItem CreateItem<T>(DataFormat<T> format,
        T value, string label = "GAS Music Studio") where T : class
    {
        // The text label gives the item a plain-text form alongside the typed value, and callers
        // may pass their own label instead of the default.
        var item = DataTransferItem.Create(format, value);
        item.SetText(label);
        return item;
    }
}
