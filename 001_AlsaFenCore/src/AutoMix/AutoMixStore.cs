namespace AlsaFen.Core.AutoMix;

using System.Security.Cryptography;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Persistence;

/// <summary>Where Fix puts its cache in the bundle, and how to read and write it.</summary>
public static class AutoMixStore
{
    /// <summary>Inside the bundle.</summary>
    public const string FileName = "automix.cache";

    private const string Magic = "GASAM";
    /// <summary>
    /// Read returns null for any other version, so this must change whenever the field layout
    /// changes.
    /// </summary>
    private const int Version = 3;
    /// <summary>
    /// Upper bound of 1,048,576 for every count and array length read back, so a corrupt length
    /// cannot force a huge allocation.
    /// </summary>
    private const int MaxCount = 1 << 20;

    /// <summary>
    /// The bundle path is normalised before the file name is appended, so differently spelled paths
    /// to one bundle give the same cache path.
    /// </summary>
    public static string PathFor(string bundlePath) =>
        Path.Combine(ProjectFile.NormalizePath(bundlePath), FileName);

    /// <summary>Which project a cache file is for.</summary>
    public static byte[] HashOf(string bundlePath)
    {
        using FileStream stream = File.OpenRead(ProjectFile.ManifestPath(ProjectFile.NormalizePath(bundlePath)));
        // Hashes the whole manifest file, so any byte change to the manifest makes an older cache
        // stop matching in Read.
        return SHA256.HashData(stream);
    }

    public static void Write(string path, byte[] projectHash, AutoMixListening listening,
                             string? referencePath, DateTime referenceWritten)
    {
        // Everything is written to a sibling file first, and the real path is only replaced once
        // the write has finished.
        string temp = path + ".tmp";

        // The using block closes and flushes the writer before the move below, which needs the
        // temporary file complete and closed.
        using (BinaryWriter w = new(File.Create(temp)))
        {
            // Strings are length-prefixed by BinaryWriter, so each one reads back with a single
            // ReadString.
            w.Write(Magic);
            w.Write(Version);
            // The hash is stored with its length so Read can cap it at 64 bytes before comparing.
            w.Write(projectHash.Length);
            w.Write(projectHash);

            WriteMix(w, listening.Mix);

            w.Write(listening.Stems.Count);
            foreach (AutoMixStem stem in listening.Stems)
            {
                w.Write(stem.TrackId);
                w.Write(stem.Name);
                w.Write(stem.FaderDb);
                w.Write(stem.ParentGainDb);
                w.Write(stem.ReturnsDb);
                w.Write(stem.FaderAutomated);
                w.Write(stem.PanAutomated);
                WriteAudio(w, stem.Audio);
                WriteFeatures(w, stem.Features);
            }

            // Each count written here is read back through Count, which rejects negative values
            // and values above MaxCount.
            w.Write(listening.Skipped.Count);
            foreach (AutoMixSkipped skipped in listening.Skipped)
            {
                w.Write(skipped.TrackId);
                w.Write(skipped.Name);
                w.Write(skipped.Reason);
            }

            w.Write(listening.Guesses.Count);
            foreach ((ulong id, AutoMixRoleGuess guess) in listening.Guesses)
            {
                w.Write(id);
                w.Write((int)guess.Role);
                w.Write(guess.Confidence);
                w.Write(guess.Reasons.Count);
                foreach (string reason in guess.Reasons) w.Write(reason);
            }

            w.Write(listening.FrameSeconds);
            w.Write(listening.MixCorrelation);
            WriteArray(w, listening.MixBandCorrelations);
            WriteArray(w, listening.MixSpectrumDb);
            WriteArray(w, listening.MasteredSpectrumDb);

            // A presence flag goes before each optional record so Read knows whether to read it.
            w.Write(listening.MixFeatures is not null);
            if (listening.MixFeatures is { } mixFeatures) WriteFeatures(w, mixFeatures);

            w.Write(listening.Reference is not null);
            if (listening.Reference is { } reference)
            {
                w.Write(reference.Name);
                WriteArray(w, reference.SpectrumDb);
                w.Write(reference.Lufs);
                w.Write(reference.TruePeakDb);
                w.Write(reference.Correlation);
                w.Write(reference.Lra);
                w.Write(reference.FrameSeconds);
                w.Write(reference.Features is not null);
                if (reference.Features is { } features) WriteFeatures(w, features);
                w.Write(reference.Count);
                WriteArray(w, reference.ToneSpread);
                w.Write(reference.LraSpread);
                w.Write(reference.CorrelationSpread);
                // Null is stored as an empty string, and Read turns an empty string back into
                // null; referencePath below works the same way.
                w.Write(reference.PartsName ?? "");
                WriteArray(w, reference.BandCorrelations);
                w.Write(referencePath ?? "");
                // ToBinary keeps the DateTime kind, so FromBinary in Read restores the same value.
                w.Write(referenceWritten.ToBinary());
            }
        }

        // Atomic replace: a torn write never leaves a half-cache behind.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>What is stored, or <c>null</c> when there is nothing worth showing.</summary>
    public static Stored? Read(string path, byte[] projectHash)
    {
        // A missing cache is the normal first-run case and gives null without opening anything.
        if (!File.Exists(path)) return null;

        // A truncated file throws EndOfStreamException, an IOException, so it falls into the catch
        // below and yields null.
        try
        {
            using BinaryReader r = new(File.OpenRead(path));
            if (r.ReadString() != Magic || r.ReadInt32() != Version) return null;
            // Stored hash must equal the caller's hash byte for byte, so a cache from another
            // manifest is ignored.
            if (!r.ReadBytes(Count(r, 64)).AsSpan().SequenceEqual(projectHash)) return null;

            AutoMixMixStats mix = ReadMix(r);

            List<AutoMixStem> stems = [];
            for (int i = 0, n = Count(r); i < n; i++)
            {
                ulong trackId = r.ReadUInt64();
                string trackName = r.ReadString();
                // Fields are read into locals in stream order because the constructor takes them
                // in a different order, with returns set through an initializer.
                double fader = Finite(r.ReadDouble());
                double parent = Finite(r.ReadDouble());
                double returns = Finite(r.ReadDouble());
                bool faderMoved = r.ReadBoolean();
                bool panMoved = r.ReadBoolean();
                // C# evaluates arguments left to right, so audio is read before features, matching
                // the order Write uses.
                stems.Add(new AutoMixStem(trackId, trackName, ReadAudio(r), ReadFeatures(r),
                                          fader, parent, faderMoved, panMoved) { ReturnsDb = returns });
            }

            List<AutoMixSkipped> skipped = [];
            for (int i = 0, n = Count(r); i < n; i++)
                skipped.Add(new AutoMixSkipped(r.ReadUInt64(), r.ReadString(), r.ReadString()));

            Dictionary<ulong, AutoMixRoleGuess> guesses = [];
            for (int i = 0, n = Count(r); i < n; i++)
            {
                ulong trackId = r.ReadUInt64();
                int roleValue = r.ReadInt32();
                // A role number outside the enum, e.g. from a build with different roles, drops
                // the whole cache.
                if (!Enum.IsDefined(typeof(AutoMixRole), roleValue)) return null;

                double confidence = r.ReadDouble();
                List<string> reasons = [];
                for (int j = 0, m = Count(r); j < m; j++) reasons.Add(r.ReadString());
                // A repeated track id keeps the later guess.
                guesses[trackId] = new AutoMixRoleGuess((AutoMixRole)roleValue, confidence, reasons);
            }

            // A stem without a guess is not this listening.
            if (stems.Any(s => !guesses.ContainsKey(s.TrackId))) return null;

            double frameSeconds = r.ReadDouble();
            double mixCorrelation = r.ReadDouble();
            double[]? mixBands = ReadArray(r);
            // Frame length must lie strictly between 0 and 1 second: 0.05 passes, while 0 or 1.0
            // rejects the cache.
            if (frameSeconds is not (> 0 and < 1)) return null;

            double[]? mixSpectrum = ReadArray(r);
            double[]? mastered = ReadArray(r);
            StemFeatures? mixFeatures = r.ReadBoolean() ? ReadFeatures(r) : null;

            AutoMixReference? reference = null;
            string? referencePath = null;
            DateTime referenceWritten = DateTime.MinValue;
            if (r.ReadBoolean())
            {
                string name = r.ReadString();
                // A missing reference spectrum becomes an empty array, since the reference needs
                // one.
                double[] spectrum = ReadArray(r) ?? [];
                double lufs = r.ReadDouble();
                double peak = r.ReadDouble();
                double correlation = r.ReadDouble();
                double lra = r.ReadDouble();
                double refFrameSeconds = r.ReadDouble();
                StemFeatures? refFeatures = r.ReadBoolean() ? ReadFeatures(r) : null;
                int count = r.ReadInt32();
                double[]? toneSpread = ReadArray(r);
                double lraSpread = r.ReadDouble();
                double correlationSpread = r.ReadDouble();
                string partsName = r.ReadString();
                double[]? refBands = ReadArray(r);

                // Count is raised to at least 1, and band correlations are kept only when exactly
                // three values were stored.
                reference = new AutoMixReference(name, spectrum)
                {
                    Lufs = lufs,
                    TruePeakDb = peak,
                    Correlation = correlation,
                    Lra = lra,
                    FrameSeconds = refFrameSeconds,
                    Features = refFeatures,
                    Count = Math.Max(1, count),
                    ToneSpread = toneSpread,
                    LraSpread = lraSpread,
                    CorrelationSpread = correlationSpread,
                    PartsName = partsName.Length > 0 ? partsName : null,
                    BandCorrelations = refBands is { Length: 3 } ? refBands : null,
                };
                string? pathField = r.ReadString();
                referencePath = pathField is { Length: > 0 } ? pathField : null;
                referenceWritten = DateTime.FromBinary(r.ReadInt64());
            }

            // MixBandCorrelations uses the same exactly-three rule as the reference.
            AutoMixListening listening = new(Array.Empty<object>(), mix, stems, skipped, guesses)
            {
                FrameSeconds = frameSeconds,
                MixCorrelation = mixCorrelation,
                MixSpectrumDb = mixSpectrum,
                MasteredSpectrumDb = mastered,
                MixBandCorrelations = mixBands is { Length: 3 } ? mixBands : null,
                MixFeatures = mixFeatures,
                Reference = reference,
            };

            return new Stored(listening, referencePath, referenceWritten);
        }
        catch (Exception exception) when (
            exception is IOException or FormatException or ArgumentException
                         or InvalidDataException or OverflowException)
        {
            // A cache from an older build, or a bad disk: look again rather than fail.
            return null;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when out of range, which Read's catch turns into null.
    /// </summary>
    private static int Count(BinaryReader r, int max = MaxCount)
    {
        int count = r.ReadInt32();
        if (count < 0 || count > max) throw new InvalidDataException("A count out of range.");
        return count;
    }

    /// <summary>
    /// Applied to the three stem gain values; NaN aborts the read.
    /// </summary>
    private static double Finite(double v) =>
        double.IsNaN(v) ? throw new InvalidDataException("Not a number.") : v;

    private static void WriteMix(BinaryWriter w, AutoMixMixStats m)
    {
        w.Write(m.Lufs);
        w.Write(m.TruePeakDb);
        w.Write(m.LoudnessRange);
    }

    /// <summary>
    /// Reads the three values in the order WriteMix writes them.
    /// </summary>
    private static AutoMixMixStats ReadMix(BinaryReader r) =>
        new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

    private static void WriteArray(BinaryWriter w, double[]? a)
    {
        // A null array is stored as length -1, which ReadArray maps back to null.
        w.Write(a?.Length ?? -1);
        if (a is not null) foreach (double d in a) w.Write(d);
    }

    private static double[]? ReadArray(BinaryReader r)
    {
        int n = r.ReadInt32();
        if (n < 0) return null;
        // Negative lengths mean null, so only the upper bound needs checking here.
        if (n > MaxCount) throw new InvalidDataException("An array out of range.");

        double[] a = new double[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadDouble();
        return a;
    }

    private static void WriteAudio(BinaryWriter w, MixAnalysis a)
    {
        w.Write(a.IntegratedLufs);
        w.Write(a.TruePeakDb);
        w.Write(a.LoudnessRange);
        w.Write(a.Seconds);
        WriteArray(w, a.SpectrumDb);
        WriteArray(w, a.BandPeakDb);
        w.Write(a.LowCorrelation);
        w.Write(a.Correlation);
    }

    /// <summary>
    /// Null spectrum or band-peak arrays come back as empty arrays.
    /// </summary>
    private static MixAnalysis ReadAudio(BinaryReader r) => new(
        r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
        ReadArray(r) ?? Array.Empty<double>(), ReadArray(r) ?? Array.Empty<double>(),
        r.ReadDouble(), r.ReadDouble());

    private static void WriteFeatures(BinaryWriter w, StemFeatures f)
    {
        w.Write(f.LevelLufs);
        w.Write(f.ActiveRmsDb);
        w.Write(f.PeakDb);
        w.Write(f.CrestDb);
        w.Write(f.ActiveShare);
        w.Write(f.OnsetsPerSecond);
        w.Write(f.Sustain);
        WriteArray(w, f.BandShares);
        WriteArray(w, f.BandLevelDb);

        // Band frames are stored as a band count, then each band's length followed by its sbyte
        // values.
        w.Write(f.BandFrames.Length);
        foreach (sbyte[] band in f.BandFrames)
        {
            w.Write(band.Length);
            foreach (sbyte v in band) w.Write(v);
        }
    }

    private static StemFeatures ReadFeatures(BinaryReader r)
    {
        double lufs = r.ReadDouble(), rms = r.ReadDouble(), peak = r.ReadDouble(), crest = r.ReadDouble(),
               active = r.ReadDouble(), onsets = r.ReadDouble(), sustain = r.ReadDouble();
        double[] shares = ReadArray(r) ?? Array.Empty<double>();
        double[] levels = ReadArray(r) ?? Array.Empty<double>();

        // The band count is capped at 64 first, then must be exactly 6 and match the lengths of
        // both shares and levels; a stored 5-band record throws and Read returns null.
        int bands = Count(r, 64);
        if (bands != 6 || shares.Length != bands || levels.Length != bands)
            throw new InvalidDataException("Bands out of range.");

        sbyte[][] frames = new sbyte[bands][];
        for (int b = 0; b < bands; b++)
        {
            // Each band's frame count is bounded by MaxCount, and bands may differ in length.
            int n = Count(r);
            frames[b] = new sbyte[n];
            for (int i = 0; i < n; i++) frames[b][i] = r.ReadSByte();
        }

        return new StemFeatures(lufs, rms, peak, crest, active, onsets, sustain, shares, levels, frames);
    }

    /// <summary>What is stored, and which reference (if any) it was heard against.</summary>
    public sealed record Stored(AutoMixListening Listening, string? ReferencePath,
                                DateTime ReferenceWritten);
}
