/*
 * Loads trained wand models from a folder into process-wide state, keeping at most one groove
 * model and one lead model plus a status row for every file or problem found. LoadFolder builds
 * its results in locals and swaps them in together under Gate, then clears the MagicWandAi cache
 * and raises Changed. Use installs given models the same way without reading disk and without
 * raising Changed. Mode and QuantizeToKey are plain settings that the lock does not cover.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>One model found in the folder.</summary>
public sealed record WandModelStatus(
    string Kind, string File, bool Loaded, string Version, string TrainedAt, long Params, string? Error);

/// <summary>
/// The models the application has. One of each kind; where the folder holds several of a kind, the
/// newest is used and the others are listed as not loaded.
/// </summary>
public static class WandAiModels
{
    /// <summary>
    /// Gate makes the model fields and the status list change together, so each getter returns a
    /// value from one complete load.
    /// </summary>
    private static readonly Lock Gate = new();
    private static WandModel? _groove;
    private static WandModel? _lead;
    private static IReadOnlyList<WandModelStatus> _status = [];

    public static string Folder { get; private set; } = "";
    public static WandAiMode Mode { get; set; } = WandAiMode.Auto;
    public static bool QuantizeToKey { get; set; } = true;

    public static WandModel? Groove { get { lock (Gate) return _groove; } }
    public static WandModel? Lead { get { lock (Gate) return _lead; } }

    public static IReadOnlyList<WandModelStatus> Status { get { lock (Gate) return _status; } }

    public static bool AnyLoaded => Groove is not null || Lead is not null;

    public static event EventHandler? Changed;

    public static string ModeName(WandAiMode mode) => mode switch
    {
        WandAiMode.Algorithm => "algorithm",
        WandAiMode.Ai => "ai",
        _ => "auto",
    };

    /// <summary>
    /// Input is trimmed and lowercased, so " AI " gives Ai and "rules" is accepted as Algorithm;
    /// null or blank gives Auto, and any other text throws.
    /// </summary>
    public static WandAiMode ParseMode(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "algorithm" or "rules" => WandAiMode.Algorithm,
        "ai" => WandAiMode.Ai,
        "auto" or "" or null => WandAiMode.Auto,
        _ => throw new ArgumentException("Choose algorithm, ai or auto."),
    };

    /// <summary>
    /// Reads every .gaswand in the folder and in its immediate subfolders, newest first.
    /// </summary>
    public static IReadOnlyList<WandModelStatus> LoadFolder(string folder)
    {
        // A blank folder becomes "", which skips scanning entirely, so the models are cleared and
        // the status list stays empty.
        folder = string.IsNullOrWhiteSpace(folder) ? "" : Path.GetFullPath(folder);
        var status = new List<WandModelStatus>();
        WandModel? groove = null, lead = null;
        if (folder.Length > 0)
        {
            if (!Directory.Exists(folder))
            {
                status.Add(new WandModelStatus(
                    "", folder, false, "", "", 0, "Folder not found."));
            }
            else
            {
                IEnumerable<string> files;
                try
                {
                    // ToList enumerates the files inside the try so directory errors are caught
                    // here, and files.Any() below does not enumerate the disk again. Newest-first
                    // order is what lets the first model of each kind win.
                    files = Directory.EnumerateFiles(folder, "*.gaswand")
                        .Concat(
                            Directory.EnumerateDirectories(folder).SelectMany(
                                d => Directory.EnumerateFiles(d, "*.gaswand")))
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    files = [];
                    status.Add(new WandModelStatus("", folder, false, "", "", 0, ex.Message));
                }

                foreach (var file in files)
                {
                    try
                    {
                        var model = WandModel.Load(file);
                        var h = model.Header;
                        // Each kind must match fixed sizes for output count, input vocabulary and
                        // condition width, in that order. A groove file needs 208, 210 and 35; any
                        // mismatch becomes an error row instead of a loaded model.
                        var vocab = h.Kind switch
                        {
                            "groove" => (208, 210, 35),
                            "lead" => (39, 41, 42),
                            _ => (-1, -1, -1),
                        };
                        if (vocab.Item1 < 0)
                        {
                            throw new WandModelException($"Unknown model kind '{h.Kind}'.");
                        }
                        if (h.NOut != vocab.Item1 || h.VocabIn != vocab.Item2 || h.CondDim != vocab.Item3)
                        {
                            throw new WandModelException(
                                "The vocabulary or condition layout differs from this version of Magic Wand.");
                        }

                        // Files come newest first, so a second file of a kind that is already set
                        // is older and is listed as not loaded.
                        var duplicate = h.Kind == "groove" ? groove is not null : lead is not null;
                        status.Add(new WandModelStatus(
                            h.Kind, file, !duplicate, h.ModelVersion, h.TrainedAt, h.Params,
                            duplicate ? "A newer model of this kind is used." : null));
                        if (!duplicate)
                        {
                            if (h.Kind == "groove")
                            {
                                groove = model;
                            }
                            else
                            {
                                lead = model;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is WandModelException or IOException or UnauthorizedAccessException
                        or FormatException or InvalidOperationException or KeyNotFoundException)
                    {
                        // A file that fails adds an error row, and loading goes on with the next
                        // file.
                        status.Add(new WandModelStatus("", file, false, "", "", 0, ex.Message));
                    }
                }

                // The hint row appears only when nothing was found and no enumeration error was
                // already recorded.
                if (!files.Any() && status.Count == 0)
                {
                    status.Add(new WandModelStatus(
                        "", folder, false, "",
                        "", 0,
                        "No *.gaswand models here. Export them with tools/wand-ai/export_wand_models.py."));
                }
            }
        }

        // The new values replace the old ones even when nothing loaded, so a failed or empty load
        // drops the models that were loaded before.
        lock (Gate)
        {
            Folder = folder;
            _groove = groove;
            _lead = lead;
            _status = status;
        }

        // The cache is cleared after the swap so that later generations use the new models. The
        // event has a null sender because the class is static.
        MagicWandAi.ClearCache();
        Changed?.Invoke(null, EventArgs.Empty);
        return status;
    }

    /// <summary>
    /// Builds status rows only from the non-null models passed in, each marked as loaded with its
    /// own path.
    /// </summary>
    internal static void Use(WandModel? groove, WandModel? lead, string folder = "")
    {
        lock (Gate)
        {
            _groove = groove;
            _lead = lead;
            Folder = folder;
            _status = new[] { groove, lead }.Where(m => m is not null).Select(m => new WandModelStatus(
                m!.Header.Kind, m.Path, true, m.Header.ModelVersion, m.Header.TrainedAt, m.Header.Params,
                null)).ToList();
        }

        MagicWandAi.ClearCache();
    }
}
