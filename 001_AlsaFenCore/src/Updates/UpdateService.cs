using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlsaFen.Core.Diagnostics;
using AlsaFen.Core.Licensing;

namespace AlsaFen.Core.Updates;

/// <summary>
/// In-app updates from the licence server: one Sparkle appcast per product, platform, architecture and channel.
/// The appcast is read as the small subset of the Sparkle XML dialect it uses, and the package signature is
/// verified with the licence's own Ed25519 primitive. Installing writes a platform helper script that waits
/// for the running copy to exit, replaces it and starts the new version.
/// </summary>
public sealed class UpdateService(string server, string currentVersion, string channel,
    HttpMessageHandler? handler = null)
{
    private readonly string _server = server;
    private readonly HttpMessageHandler? _handler = handler;

    public string CurrentVersion { get; } = currentVersion;
    public string Channel { get; } = channel;

    /// <summary>version components > 999 would make the packing lie: 1.0.1000 collides with 1.1.0.</summary>
    public static long BuildOf(string version)
    {
        // Only the first three numeric components count and anything after them is ignored, so
        // 2.4.1-beta packs to 2004001 like 2.4.1; a version without three components packs to 0.
        Match match = Regex.Match(version, @"^(\d+)\.(\d+)\.(\d+)");
        return match.Success
            ? long.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 1_000_000
            + long.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 1_000
            + long.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)
            : 0;
    }

    private HttpClient Client(TimeSpan timeout)
    {
        // The handler is disposed with the client only when it was created here; a caller-supplied
        // handler stays owned by the caller and survives each short-lived client.
        HttpClient http = new(_handler ?? new HttpClientHandler(), _handler is null) { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DradaZa/{CurrentVersion}");
        return http;
    }

    public string AppcastUrl => $"{_server.TrimEnd('/')}/api/v1/updates/appcast"
                                + $"?product_id=daw&platform={CrashReporter.PlatformName()}"
                                + $"&architecture={CrashReporter.ArchitectureName()}&channel={Channel}";

    public async Task<UpdateOffer?> CheckAsync(CancellationToken ct = default)
    {
        using HttpClient http = Client(TimeSpan.FromSeconds(20));
        string appcast = await http.GetStringAsync(AppcastUrl, ct);
        return Parse(appcast, CurrentVersion);
    }

    /// <summary>Pure function of the appcast and the running version, so it is testable without a network.</summary>
    public static UpdateOffer? Parse(string appcast, string currentVersion)
    {
        XNamespace sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        // Only the first item is considered; later items are never offered even if they carry a
        // higher build.
        XElement? item = XDocument.Parse(appcast).Descendants("item").FirstOrDefault();
        XElement? enclosure = item?.Element("enclosure");
        if (item is null || enclosure is null) return null;

        long build = long.TryParse((string?)enclosure.Attribute(sparkle + "version"),
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long b) ? b : 0;
        string? version = (string?)enclosure.Attribute(sparkle + "shortVersionString");
        string url = (string?)enclosure.Attribute("url") ?? "";
        long length = long.TryParse((string?)enclosure.Attribute("length"),
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long l) ? l : 0;
        string signature = (string?)enclosure.Attribute(sparkle + "edSignature") ?? "";
        string notes = ((string?)item.Element("description") ?? "").Trim();

        // An unparsable or missing sparkle:version gives 0, which is never newer than a parsed
        // current version, so such an item is dropped here.
        if (build <= BuildOf(currentVersion)) return null;            // not newer: nothing to offer
        // the packed build is a function of the marketing version, so they cannot disagree in an honest appcast
        if (version is null || BuildOf(version) != build) return null;
        // Without a size the download cannot be bounded; without a signature the update cannot be authenticated.
        if (length <= 0 || signature.Length == 0) return null;
        // https only: even a signed plaintext download tells every observer which installations are still unpatched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != Uri.UriSchemeHttps) return null;
        return new UpdateOffer(version!, build, url, length, signature, notes);
    }

    /// <summary>Fetch the package into <paramref name="folder"/>, verifying authenticity before returning.</summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, string folder,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        // keep the extension: verification reads the package's own version by its type
        string ext = Path.GetExtension(new Uri(offer.Url).AbsolutePath).ToLowerInvariant();
        // Any other extension is dropped, which leaves a file that PackageVersion cannot read, so
        // Verify then rejects it.
        if (ext is not ".zip" and not ".exe") ext = "";
        // Only digits and dots reach the file name, so an appcast version cannot add separators or
        // traversal to the path; for example "1.2.3/../x" becomes "1.2.3..".
        string safe = new(offer.Version.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray());
        string path = Path.Combine(folder, $"update-{(safe.Length == 0 ? "package" : safe)}{ext}");

        using HttpClient http = Client(TimeSpan.FromMinutes(30));
        using HttpResponseMessage response = await http
            .GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using (Stream input = await response.Content.ReadAsStreamAsync(ct))
        await using (FileStream output = File.Create(path))
        {
            byte[] buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                // never trust the server's own word on a file's size: stop at what we said we were getting
                if (total > offer.Size)
                    throw new InvalidDataException("The update package is larger than announced.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                // Size is at least 1 here, because Parse refuses a length of zero or less, so this
                // ratio never divides by zero.
                progress?.Report((double)total / offer.Size);
            }
        }

        // Any failure deletes the file so an unverified package is never left for PrepareInstall
        // to pick up.
        try { Verify(path, offer); }
        catch { File.Delete(path); throw; }
        return path;
    }

    /// <summary>Authenticate a downloaded package against the appcast's signature and expectations.</summary>
    public static void Verify(string package, UpdateOffer offer)
    {
        // Checked before the signature so an oversized file is refused without being read into
        // memory in full.
        if (new FileInfo(package).Length != offer.Size)
            throw new InvalidDataException("The update package has the wrong size.");
        byte[] signature;
        try { signature = Convert.FromBase64String(offer.Signature); }
        catch (FormatException) { throw new InvalidDataException("The update signature is malformed."); }
        // The whole package is held in memory for the check; size has already been bounded by the
        // appcast length.
        if (!Ed25519.Verify(File.ReadAllBytes(package), signature, TrustedKey))
            throw new InvalidDataException("The update package is not signed by DradaZa.");
        // the package must also carry the version the appcast announced
        string? actual = PackageVersion(package);
        // Ordinal string equality: "1.2.3" and "1.2.03" differ here even though BuildOf packs them
        // alike.
        if (actual != offer.Version)
            throw new InvalidDataException($"The update package contains version {actual ?? "?"}, not {offer.Version}.");
    }

    /// <summary>The version the package actually carries, so the check is never about trust-the-appcast.</summary>
    public static string? PackageVersion(string package)
    {
        if (package.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using ZipArchive archive = ZipFile.OpenRead(package);
            // exactly one top-level app, and its Info.plist is the one that decides what we are about to do
            var apps = archive.Entries
                .Select(e => Regex.Match(e.FullName, @"^([^/]+\.app)/"))
                .Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).ToList();
            // Zero or several top-level bundles give null, which fails the version match instead
            // of guessing which bundle the helper would install.
            if (apps.Count != 1) return null;
            ZipArchiveEntry? plist = archive.Entries.FirstOrDefault(
                e => e.FullName == $"{apps[0]}/Contents/Info.plist");
            if (plist is null) return null;
            using StreamReader reader = new(plist.Open());
            Match match = Regex.Match(reader.ReadToEnd(),
                @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
        if (package.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // the installer's product version resource
            string? version = FileVersionInfo.GetVersionInfo(package).ProductVersion;
            // Value is empty when the resource lacks three numeric components, and an empty string
            // never equals an offered version.
            return version is null ? null : Regex.Match(version, @"^\d+\.\d+\.\d+").Value;
        }
        return null;
    }

    /// <summary>The trusted release key.</summary>
    internal static byte[] TrustedKey { get; set; } = UpdateKeyring.PublicKey;

    /// <summary>
    /// Write the platform's install helper, which waits for us to exit, swaps the bundle, and relaunches.
    /// Returns the process to start; the caller must exit promptly so the lock is released.
    /// </summary>
    public static ProcessStartInfo PrepareInstall(string package, int pid, string? appBundle, string? appExe,
        string folder)
    {
        // Closing the quote, emitting an escaped quote and reopening is the only way to embed '
        // inside POSIX single quotes, e.g. a'b becomes 'a'\''b'.
        static string Sh(string s) => "'" + s.Replace("'", "'\\''") + "'"; // POSIX single-quoting
        // Doubling % keeps a path containing %NAME% from being expanded when the batch file runs.
        static string Cmd(string s) => s.Replace("%", "%%");               // batch parses %...%
        Directory.CreateDirectory(folder);
        if (package.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Without a bundle path the script would have no target to move aside and replace.
            if (appBundle is null)
                throw new InvalidOperationException("This copy does not run from an application bundle; install the update by hand.");
            string script = Path.Combine(folder, "install-update.sh");
            // Extracts the archive with ditto into a temporary folder, requires exactly one .app at its root, and
            // only swaps when the whole copy succeeded - a half-extracted bundle is the one outcome that would be
            // worse than the version we already had.
            File.WriteAllText(script, $"""
                #!/bin/sh
                # DradaZa update helper: waits for the app to exit, swaps the bundle, opens it.
                while kill -0 {pid} 2>/dev/null; do sleep 0.5; done
                work=$(mktemp -d) || exit 1
                ditto -x -k {Sh(package)} "$work" || exit 1
                [ "$(find "$work" -maxdepth 1 -name '*.app' | wc -l | tr -d ' ')" = 1 ] || exit 1
                new=$(find "$work" -maxdepth 1 -name '*.app')
                [ -d "$new" ] || exit 1
                target={Sh(appBundle)}
                rm -rf "$target.updating-old"
                mv "$target" "$target.updating-old" || exit 1
                if ! mv "$new" "$target"; then mv "$target.updating-old" "$target"; exit 1; fi
                xattr -dr com.apple.quarantine "$target" 2>/dev/null
                rm -rf "$target.updating-old" "$work" {Sh(package)}
                open "$target"
                """.Replace("\r\n", "\n"));
            // Line endings were normalised to LF above because /bin/sh would treat a trailing
            // carriage return as part of each command.
            return new ProcessStartInfo("/bin/sh") { UseShellExecute = false, ArgumentList = { script } };
        }
        if (package.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            string script = Path.Combine(folder, "install-update.cmd");
            File.WriteAllText(script, $"""
                @echo off
                chcp 65001 >nul
                rem DradaZa update helper: waits for the app to exit, installs silently, starts it.
                :wait
                tasklist /FI "PID eq {pid}" 2>nul | find "{pid}" >nul && (timeout /t 1 /nobreak >nul & goto wait)
                "{Cmd(package)}" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER
                del "{Cmd(package)}"
                {(appExe is null ? "" : "start \"\" \"" + Cmd(appExe) + "\"")}
                """);
            // ArgumentList passes the script path as its own argument, so spaces in the folder do
            // not split it.
            return new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "/c", script } };
        }
        throw new InvalidDataException("Unknown update package type.");
    }

    /// <summary>The <c>.app</c> the running copy lives in, or <c>null</c> when it is not a real bundle.</summary>
    public static string? RunningBundle()
    {
        // A bundle runs from <app>.app/Contents/MacOS, so the .app is two levels above the base directory,
        // and it only counts when the base directory really is MacOS.
        string stem = AppContext.BaseDirectory.TrimEnd('/');
        string? contents = Path.GetDirectoryName(stem);                       // .../<app>.app/Contents
        string? dir = contents is null ? null : Path.GetDirectoryName(contents);
        // Both conditions are required: a copy merely sitting beside some .app folder is not
        // treated as installed in it.
        return dir is not null && dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                               && Path.GetFileName(stem) == "MacOS"
            ? dir : null;
    }
}
