/*
 * Checks a channel manifest over HTTPS, decides whether this machine should update, and then
 * fetches, verifies and launches the installer. CheckAsync picks the channel, downloads the
 * manifest and passes it to Evaluate. Evaluate validates product, channel, versions, URL, digest,
 * size, minimum OS and rollout bucket, and returns an UpdateCheckResult with the full installer
 * and, when one applies, a delta. DownloadAndVerifyAsync tries the delta first and falls back to
 * the full installer, each through DownloadOneAsync, which reuses a verified cached file or
 * downloads to a side file renamed only after VerifyFileAsync passes; LaunchInstaller then runs
 * the returned path. Shared state is static and set once: the running version, one HttpClient and
 * the lazily computed machine bucket.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Milevan.Models;
using Milevan.Tools;

namespace Milevan.Managers;

internal static class UpdateManager
{
    /// <summary>
    /// Evaluate rejects any manifest whose product field is not exactly this value, compared
    /// ordinally with case.
    /// </summary>
    private const string ProductId = "jalvadex";
    /// <summary>
    /// IsDownloadUrl accepts only https URLs whose host equals this one, ignoring case; installer
    /// and delta URLs must pass it both in Evaluate and again before downloading.
    /// </summary>
    private const string DownloadHost = "downloads.updates.example";
    /// <summary>
    /// Manifests are fetched from this base followed by /beta/manifest.json or
    /// /stable/manifest.json.
    /// </summary>
    private const string ManifestBaseUrl = "https://downloads.updates.example/assistant";

    /// <summary>
    /// Values written into WINTRUST_DATA by VerifyAuthenticode: no UI, the revocation setting, a
    /// file subject, and the verify and close state actions, which are used as a pair.
    /// </summary>
    private const int WtdUiNone = 2;
    private const int WtdRevokeNone = 0;
    private const int WtdChoiceFile = 1;
    private const int WtdStateActionVerify = 1;
    private const int WtdStateActionClose = 2;

    /// <summary>
    /// Action identifier passed to WinVerifyTrust for both the verify call and the close call.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Must stay above client: static initialisers run in textual order, and CreateClient reads
    /// currentVersion for the User-Agent, so swapping the lines would build that header from a null
    /// version.
    /// </summary>
    private static readonly string currentVersion = ResolveCurrentVersion();
    private static readonly HttpClient client = CreateClient();
    /// <summary>
    /// Manifest property names are matched without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The running build's version.</summary>
    public static string CurrentVersion => currentVersion;

    /// <summary>The channel this build receives.</summary>
    public static string Channel => ResolveChannel(false);

    /// <summary>
    /// A prerelease build, meaning its version contains '-', always stays on beta, while a release
    /// build moves to beta only when asked; for example 2.1.0-rc.1 gives beta even when preferBeta
    /// is false.
    /// </summary>
    public static string ResolveChannel(bool preferBeta) =>
        IsPrerelease(currentVersion) || preferBeta ? "beta" : "stable";

    /// <summary>
    /// Does not throw: non-200 statuses, bad JSON and any other exception become a Failed result
    /// through Fail, which also logs the reason.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(bool preferBeta = false)
    {
        string current = currentVersion;
        string channel = ResolveChannel(preferBeta);
        // The ts query value changes every second, so intermediate caches see a new URL; together
        // with no-cache this asks for a fresh manifest on each check.
        string url = $"{ManifestBaseUrl}/{channel}/manifest.json?ts={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            request.Headers.Accept.ParseAdd("application/json");

            using HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
            // Only 200 counts as success; any other code, including 204 or 304, fails the check
            // with the status in the log.
            if (response.StatusCode != HttpStatusCode.OK)
                return Fail(current, $"{url} returned {(int)response.StatusCode} {response.ReasonPhrase}");

            await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // A JSON null body deserialises to null, which Evaluate reports as an empty manifest;
            // malformed JSON throws and lands in the catch.
            UpdateManifest? manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, jsonOptions)
                .ConfigureAwait(false);
            return Evaluate(manifest, channel, current);
        }
        catch (Exception ex)
        {
            return Fail(current, url + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads the installer described by <paramref name="update"/> — or a delta off the installed
    /// version, when it ships one and the installed version matches its <c>from</c> — and verifies it
    /// (size, SHA-256, and the Authenticode it must carry when marked as signed).
    /// A file already verified is used as it is.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(UpdateCheckResult update, IProgress<double>? progress)
    {
        // The result must say UpdateAvailable and carry a host-checked URL, a digest and a
        // positive size before anything touches the disk.
        if (update.Status != UpdateCheckStatus.UpdateAvailable ||
            !IsDownloadUrl(update.DownloadUrl) ||
            string.IsNullOrWhiteSpace(update.Sha256) ||
            update.SizeBytes <= 0)
        {
            throw new InvalidOperationException("update: invalid download request");
        }

        // Each target version gets its own folder under the temp directory, so a cached file is
        // reused only for the same version. SanitizeVersion keeps only letters, digits, '-' and
        // '.', so the version adds no further path separators.
        string directory = Path.Combine(
            Path.GetTempPath(),
            "JalvaDexUpdate",
            SanitizeVersion(update.LatestVersion));
        Directory.CreateDirectory(directory);

        // The delta is tried only when Evaluate found one for the installed version, and its
        // fields are rechecked here just as the full installer's are.
        if (update.HasDelta && IsDownloadUrl(update.DeltaUrl) &&
            !string.IsNullOrWhiteSpace(update.DeltaSha256) && update.DeltaSizeBytes > 0)
        {
            // Any delta failure (download, size, digest or signature) is logged and swallowed so
            // the full installer is tried next; progress goes back to 0 because the delta may
            // already have reported part of its download.
            try
            {
                // The fallback prefix carries the delta's from version, so a delta and the full
                // setup never get the same fallback name in one folder.
                string delta = await DownloadOneAsync(
                    new Uri(update.DeltaUrl!), directory, "delta-" + SanitizeVersion(update.DeltaFrom),
                    update.DeltaSizeBytes, update.DeltaSha256!, update.DeltaSigned, progress)
                    .ConfigureAwait(false);
                ConsoleLogHelper.WriteLine(
                    $"update: using delta {update.DeltaFrom} -> {update.LatestVersion} ({update.DeltaSizeBytes} bytes)");
                return delta;
            }
            catch (Exception ex)
            {
                ConsoleLogHelper.WriteLine("update: delta unavailable, using the full installer: " + ex.Message);
                progress?.Report(0);
            }
        }

        // A failure of the full installer is not caught here and reaches the caller.
        return await DownloadOneAsync(
            new Uri(update.DownloadUrl!), directory, "setup",
            update.SizeBytes, update.Sha256!, update.Signed, progress)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One file: kept if already verified, downloaded otherwise.
    /// Used for the full installer and for a delta alike — each verified against its own manifest entry.
    /// </summary>
    private static async Task<string> DownloadOneAsync(
        Uri uri, string directory, string fallbackPrefix, long sizeBytes, string sha256, bool signed, IProgress<double>? progress)
    {
        // Recovers the target version from the folder name built by DownloadAndVerifyAsync for use
        // in a fallback name; TrimEnd drops a trailing separator so GetFileName does not return an
        // empty string.
        string version = SanitizeVersion(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)));
        // The name comes from the URL path, and a blank name, invalid characters or a missing .exe
        // extension trigger the fallback; for example .../get?id=5 has LocalPath /get and becomes
        // JalvaDex-2.3.0-setup.exe for version 2.3.0.
        string fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = $"JalvaDex-{version}-{fallbackPrefix}.exe";
        }
        string destination = Path.Combine(directory, fileName);

        // A file left from an earlier run is reused only after the full size, digest and, when
        // required, signature check; a file that fails is later replaced by the overwriting move.
        if (await IsVerifiedFileAsync(destination, sizeBytes, sha256, signed).ConfigureAwait(false))
        {
            progress?.Report(1);
            return destination; // a finished download from earlier — installing needs no network
        }

        // Bytes land in a side file and reach the final name only after verification, so the final
        // name holds either a verified file or whatever was there before.
        string partial = destination + ".download";
        try
        {
            await DownloadFileAsync(uri, partial, sizeBytes, progress).ConfigureAwait(false);
            await VerifyFileAsync(partial, sizeBytes, sha256, signed).ConfigureAwait(false);
            File.Move(partial, destination, overwrite: true);
        }
        catch
        {
            // On any failure the partial file is deleted, errors from that delete are ignored, and
            // the original exception is rethrown unchanged.
            try { File.Delete(partial); } catch { }
            throw;
        }

        progress?.Report(1);
        return destination;
    }

    /// <summary>
    /// Starts the installer without the shell, passing /S and /UPDATERESTART=1 as separate
    /// arguments with its own folder as working directory, and returns once the process has started
    /// without waiting for it.
    /// </summary>
    public static void LaunchInstaller(string installerPath)
    {
        ProcessStartInfo startInfo = new(installerPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Path.GetTempPath(),
            ArgumentList = { "/S", "/UPDATERESTART=1" }
        };

        // Process.Start returns null when no process was started, and that case becomes an
        // exception for the caller.
        Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("update: the installer did not start");
        ConsoleLogHelper.WriteLine("update: started installer " + installerPath);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Minimum OS is checked before the
    /// version comparison, so a machine already up to date on an older OS is reported as
    /// Unsupported rather than UpToDate.
    /// </summary>
    private static UpdateCheckResult Evaluate(UpdateManifest? manifest, string channel, string current)
    {
        if (manifest is null) return Fail(current, "manifest is empty");
        if (!string.Equals(manifest.Product, ProductId, StringComparison.Ordinal))
            return Fail(current, $"unexpected product '{manifest.Product}'");
        // A missing or empty channel field is accepted; a present one must match exactly,
        // including case.
        if (!string.IsNullOrEmpty(manifest.Channel) && !string.Equals(manifest.Channel, channel, StringComparison.Ordinal))
            return Fail(current, $"manifest channel '{manifest.Channel}' does not match '{channel}'");
        // The installed version goes through the strict parser, so a version that is not
        // major.minor.patch fails the whole check.
        if (!TryParseVersion(current, out SemanticVersion currentVersion))
            return Fail(current, $"cannot parse the installed version '{current}'");
        if (!TryParseVersion(manifest.Latest, out SemanticVersion latest))
            return Fail(current, $"invalid latest version '{manifest.Latest}'");

        // The release entry is found by matching its version string to latest, ignoring case. The
        // first match wins among duplicates, and a null Releases list counts as no match.
        UpdateRelease? release = manifest.Releases?.FirstOrDefault(
            item => string.Equals(item.Version, manifest.Latest, StringComparison.OrdinalIgnoreCase));
        if (release is null) return Fail(current, $"manifest has no release entry for '{manifest.Latest}'");
        if (!TryParseVersion(release.Version, out SemanticVersion releaseVersion))
            return Fail(current, $"invalid release version '{release.Version}'");

        // On stable the release must be a non-prerelease version marked signed, which makes
        // VerifyFileAsync require a valid signature later; on beta the manifest's signed flag
        // decides alone.
        if (channel == "stable" && (releaseVersion.IsPrerelease || !release.Signed))
            return Fail(current, "stable manifest must reference a signed stable build");
        if (!IsDownloadUrl(release.Url)) return Fail(current, $"unexpected download URL '{release.Url}'");
        if (!IsSha256(release.Sha256)) return Fail(current, $"invalid sha256 for '{release.Version}'");
        if (release.SizeBytes <= 0) return Fail(current, $"invalid size for '{release.Version}'");
        // A missing minOs means any OS. Otherwise it is compared with
        // Environment.OSVersion.Version; for example minOs 10.0.19041 against host 10.0.17763.0
        // gives Unsupported.
        if (!string.IsNullOrWhiteSpace(release.MinOs))
        {
            if (!TryParseOsVersion(release.MinOs, out Version minOs))
                return Fail(current, $"invalid minOs '{release.MinOs}'");

            Version runningOs = Environment.OSVersion.Version;
            if (runningOs < minOs)
            {
                ConsoleLogHelper.WriteLine($"update: {release.Version} requires Windows {release.MinOs}; this host is {runningOs}");
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Unsupported,
                    CurrentVersion = current,
                    LatestVersion = release.Version,
                    RequiredOs = release.MinOs,
                };
            }
        }

        // An equal or older latest yields UpToDate, so a manifest pointing at an older build never
        // produces a download.
        if (latest.CompareTo(currentVersion) <= 0)
            return new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate, CurrentVersion = current };

        // A missing rollout means 100, and values are clamped to 0..100. A machine is included
        // when its bucket is below the percentage: at 25, buckets 0-24 update and 25-99 are
        // Deferred, while 0 defers every machine.
        int rollout = Math.Clamp(release.RolloutPercent ?? 100, 0, 100);
        if (rollout < 100 && UpdateBucket >= rollout)
        {
            ConsoleLogHelper.WriteLine($"update: {release.Version} is at {rollout}% rollout; machine bucket {UpdateBucket} is not selected yet");
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Deferred,
                CurrentVersion = current,
                LatestVersion = release.Version,
            };
        }

        // The delta is optional; when none applies, the delta fields stay null, 0 and false.
        UpdateDelta? delta = SelectDelta(release, current, channel);

        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.UpdateAvailable,
            CurrentVersion = current,
            LatestVersion = release.Version,
            DownloadUrl = release.Url,
            SizeBytes = release.SizeBytes,
            Sha256 = release.Sha256,
            Signed = release.Signed,
            DeltaUrl = delta?.Url,
            DeltaSizeBytes = delta?.SizeBytes ?? 0,
            DeltaSha256 = delta?.Sha256,
            DeltaSigned = delta?.Signed ?? false,
            DeltaFrom = delta?.From,
        };
    }

    /// <summary>
    /// The delta a release carries off the running version — the same rules as the full
    /// installer: https on the one host, 64-char hex digest, a non-empty file, and on the
    /// stable channel the Authenticode it must carry. A delta whose <c>from</c> is not the
    /// running version is not applicable and is passed over; one that is applicable but
    /// malformed or unsigned is logged and passed over too, leaving the full installer.
    /// </summary>
    private static UpdateDelta? SelectDelta(UpdateRelease release, string current, string channel)
    {
        if (release.Deltas is null) return null;

        foreach (UpdateDelta delta in release.Deltas)
        {
            // From is compared to the installed version as text, ignoring case, not semantically,
            // so 2.0 and 2.0.0 do not match.
            if (delta is null || !string.Equals(delta.From, current, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!IsDownloadUrl(delta.Url) || !IsSha256(delta.Sha256) || delta.SizeBytes <= 0)
            {
                ConsoleLogHelper.WriteLine("update: ignoring malformed delta from " + delta.From);
                continue;
            }
            if (channel == "stable" && !delta.Signed)
            {
                ConsoleLogHelper.WriteLine("update: ignoring unsigned delta from " + delta.From + " on the stable channel");
                continue;
            }
            // The first applicable, well-formed delta is returned; later entries are not examined.
            return delta;
        }
        return null;
    }

    /// <summary>
    /// Reads the body as a stream after the headers arrive and writes it chunk by chunk, so the
    /// installer is never held whole in memory.
    /// </summary>
    private static async Task DownloadFileAsync(Uri uri, string destination, long expectedSize, IProgress<double>? progress)
    {
        using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException($"update: download returned {(int)response.StatusCode}");

        // Progress uses Content-Length when the server sends a positive one, and the manifest size
        // otherwise; 40,000,000 of 80,000,000 bytes reports 0.5.
        long total = response.Content.Headers.ContentLength is { } length && length > 0 ? length : expectedSize;
        await using Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using FileStream output = new(destination, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 81920, options: FileOptions.Asynchronous | FileOptions.SequentialScan);

        byte[] buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            received += read;
            // The manifest size is a hard cap, and the download stops as soon as the running total
            // passes it, before that chunk is written. A short file is caught by the size check in
            // VerifyFileAsync instead.
            if (received > expectedSize)
                throw new InvalidOperationException("update: downloaded file is larger than the manifest says");

            await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            // Math.Min holds the value at 1 when Content-Length is smaller than the body.
            if (total > 0) progress?.Report(Math.Min(1.0, received / (double)total));
        }
    }

    /// <summary>
    /// Returns false rather than throwing for a missing, wrongly sized or failing file; the length
    /// test comes first so a stale file of the wrong size is rejected without hashing.
    /// </summary>
    private static async Task<bool> IsVerifiedFileAsync(string path, long sizeBytes, string sha256, bool signed)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != sizeBytes) return false;
        try
        {
            await VerifyFileAsync(path, sizeBytes, sha256, signed).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            ConsoleLogHelper.WriteLine("update: cached installer unusable: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks go from cheap to costly: length, then a full SHA-256 pass, then the signature only
    /// when the entry is marked signed. Each failure throws InvalidOperationException naming the
    /// check.
    /// </summary>
    private static async Task VerifyFileAsync(string path, long sizeBytes, string sha256, bool signed)
    {
        long actualSize = new FileInfo(path).Length;
        if (actualSize != sizeBytes) throw new InvalidOperationException($"update: size mismatch ({actualSize} != {sizeBytes})");

        string actualSha256 = await ComputeSha256Async(path).ConfigureAwait(false);
        // The manifest digest may use either case, while the computed one is lowercase hex.
        if (!string.Equals(actualSha256, sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("update: SHA-256 mismatch");

        // status carries the WinVerifyTrust result so the message can show it as hex.
        if (signed && !VerifyAuthenticode(path, out uint status))
            throw new InvalidOperationException($"update: Authenticode verification failed (0x{status:X8})");
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, options: FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-' and '.', so '2.3.0+abc/x' becomes '2.3.0abcx'; null or
    /// a fully stripped string becomes 'update'.
    /// </summary>
    private static string SanitizeVersion(string? version)
    {
        string safe = new string((version ?? string.Empty).Where(character =>
            char.IsAsciiLetterOrDigit(character) || character == '-' || character == '.').ToArray());
        return safe.Length > 0 ? safe : "update";
    }

    /// <summary>
    /// Single failure path: it logs the reason as an error and returns a Failed result that carries
    /// only the installed version.
    /// </summary>
    private static UpdateCheckResult Fail(string current, string reason)
    {
        ConsoleLogHelper.WriteError("update check: " + reason);
        return new UpdateCheckResult { Status = UpdateCheckStatus.Failed, CurrentVersion = current };
    }

    /// <summary>
    /// Requires an absolute https URL on the download host; null or relative input fails TryCreate
    /// and returns false.
    /// </summary>
    private static bool IsDownloadUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && string.Equals(uri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies a WINTRUST_FILE_INFO into unmanaged memory, points WINTRUST_DATA at it, then calls
    /// WinVerifyTrust to verify and again with the close action to release the state held in
    /// hWVTStateData. Returns true only when the verify call gave 0.
    /// </summary>
    private static bool VerifyAuthenticode(string path, out uint status)
    {
        WINTRUST_FILE_INFO fileInfo = new()
        {
            cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };

        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        // Records whether StructureToPtr ran, because DestroyStructure frees the marshalled path
        // string and must run only after it was allocated; FreeHGlobal runs either way.
        bool needsDestroy = false;
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            needsDestroy = true;

            WINTRUST_DATA trustData = new()
            {
                cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = filePtr,
                dwStateAction = WtdStateActionVerify
            };

            // The same trustData is reused for the close call because it carries the state handle
            // written by this call.
            status = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref trustData);

            trustData.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref trustData);
            return status == 0;
        }
        finally
        {
            if (needsDestroy) Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Exactly 64 hex digits in either case; null or any other length fails.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Accepts two to four dot-separated groups of ASCII digits, so '10.0.19041' becomes
    /// Version(10, 0, 19041), while '10', '10.0.x' or a group too large for int returns false.
    /// </summary>
    private static bool TryParseOsVersion(string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string[] parts = text.Split('.');
        int count = parts.Length;
        if (count < 2 || count > 4 || parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit)))
            return false;

        int[] numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]))
                return false;
        }

        version = count switch
        {
            2 => new Version(numbers[0], numbers[1]),
            3 => new Version(numbers[0], numbers[1], numbers[2]),
            _ => new Version(numbers[0], numbers[1], numbers[2], numbers[3]),
        };
        return true;
    }

    /// <summary>
    /// Prefers the informational version with '+' metadata cut off, so '2.3.0-beta.1+abc' gives
    /// '2.3.0-beta.1'. Otherwise it uses the first three parts of the assembly version, or '0.0.0'
    /// when there is none.
    /// </summary>
    private static string ResolveCurrentVersion()
    {
        string? informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0].Trim();

        Version? version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    // Bucket 0-99 of this machine, fixed for its lifetime.
    private static readonly Lazy<int> updateBucket = new(ComputeBucketForThisMachine);

    /// <summary>
    /// The first access runs the registry read and the hash; later reads return the cached value.
    /// </summary>
    private static int UpdateBucket => updateBucket.Value;

    private static int ComputeBucketForThisMachine() => ComputeBucket(MachineIdentity());

    // If the registry value is absent or unreadable, the machine name still
    // buckets stably per machine.
    private static string MachineIdentity()
    {
        // MachineGuid is used when it is a non-blank string; a missing, non-string or blank value,
        // or a registry exception, falls through to the machine name.
        try
        {
            using RegistryKey? cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (cryptography?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid))
                return machineGuid;
        }
        catch (Exception ex)
        {
            ConsoleLogHelper.WriteLine("update: cannot read MachineGuid: " + ex.Message);
        }
        return Environment.MachineName;
    }

    /// <summary>Pure bucket maths (no I/O, no globals).</summary>
    internal static int ComputeBucket(string identity) =>
        (int)(BinaryPrimitives.ReadUInt32LittleEndian(
                  SHA256.HashData(Encoding.UTF8.GetBytes("jalvadex-update|" + identity))) %
              100u);

    /// <summary>
    /// One client serves manifests and downloads alike, with a 15-second timeout and a User-Agent
    /// of JalvaDex/ followed by the running version.
    /// </summary>
    private static HttpClient CreateClient()
    {
        HttpClient httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("JalvaDex/" + currentVersion);
        return httpClient;
    }

    /// <summary>
    /// Any '-' marks a prerelease, the same split SemanticVersion.TryParse uses.
    /// </summary>
    private static bool IsPrerelease(string version) => version.Contains('-');

    private static bool TryParseVersion(string text, out SemanticVersion version) => SemanticVersion.TryParse(text, out version);

    /// <summary>
    /// Three numeric core parts plus dot-separated prerelease identifiers, with build metadata
    /// dropped. default(SemanticVersion) holds a null prerelease array, so only values produced by
    /// TryParse are meant to be compared.
    /// </summary>
    private readonly struct SemanticVersion : IComparable<SemanticVersion>
    {
        private readonly int major;
        private readonly int minor;
        private readonly int patch;
        private readonly string[] prerelease;

        private SemanticVersion(int major, int minor, int patch, string[] prerelease)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.prerelease = prerelease;
        }

        public bool IsPrerelease => prerelease.Length > 0;

        /// <summary>
        /// Cuts '+' metadata first, then splits at the first '-' so later hyphens stay in the
        /// prerelease; '1.4.0-rc-2.1' gives core 1.4.0 and identifiers 'rc-2' and '1'. An empty
        /// identifier, as in '1.4.0-' or '1.4.0-rc..1', fails.
        /// </summary>
        public static bool TryParse(string? text, out SemanticVersion version)
        {
            version = default;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string value = text.Trim();
            int metadataStart = value.IndexOf('+');
            if (metadataStart >= 0) value = value[..metadataStart];

            string[] prereleaseParts = [];
            int prereleaseStart = value.IndexOf('-');
            if (prereleaseStart >= 0)
            {
                string prereleaseText = value[(prereleaseStart + 1)..];
                value = value[..prereleaseStart];
                prereleaseParts = prereleaseText.Split('.');
                if (prereleaseParts.Length == 0 || prereleaseParts.Any(string.IsNullOrEmpty)) return false;
            }

            string[] core = value.Split('.');
            // The core must be exactly three groups of ASCII digits, and int.TryParse then rejects
            // any group that overflows int.
            if (core.Length != 3 || core.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit)))
                return false;
            if (!int.TryParse(core[0], out int major) ||
                !int.TryParse(core[1], out int minor) ||
                !int.TryParse(core[2], out int patch))
            {
                return false;
            }

            version = new SemanticVersion(major, minor, patch, prereleaseParts);
            return true;
        }

        /// <summary>
        /// Compares major, minor and patch numerically, then prerelease identifiers pair by pair;
        /// when one list is a prefix of the other the longer is greater, so 1.0.0-rc &lt;
        /// 1.0.0-rc.1 &lt; 1.0.0.
        /// </summary>
        public int CompareTo(SemanticVersion other)
        {
            int result = major.CompareTo(other.major);
            if (result != 0) return result;
            result = minor.CompareTo(other.minor);
            if (result != 0) return result;
            result = patch.CompareTo(other.patch);
            if (result != 0) return result;

            if (!IsPrerelease && !other.IsPrerelease) return 0;
            if (!IsPrerelease) return 1;      // a release supersedes its prerelease
            if (!other.IsPrerelease) return -1;

            int count = Math.Min(prerelease.Length, other.prerelease.Length);
            for (int i = 0; i < count; i++)
            {
                result = CompareIdentifier(prerelease[i], other.prerelease[i]);
                if (result != 0) return result;
            }
            return prerelease.Length.CompareTo(other.prerelease.Length);
        }

        /// <summary>
        /// Numeric identifiers compare by value without parsing: leading zeros are stripped, then
        /// length and digits are compared, so '10' &gt; '9' and '007' equals '7'. Numeric ranks
        /// below text, and text compares ordinally, so 'beta' &lt; 'rc'.
        /// </summary>
        private static int CompareIdentifier(string left, string right)
        {
            bool leftNumeric = left.All(char.IsAsciiDigit);
            bool rightNumeric = right.All(char.IsAsciiDigit);
            if (leftNumeric && rightNumeric)
            {
                string leftNormalized = left.TrimStart('0');
                string rightNormalized = right.TrimStart('0');
                return leftNormalized.Length == rightNormalized.Length
                    ? string.CompareOrdinal(leftNormalized, rightNormalized)
                    : leftNormalized.Length.CompareTo(rightNormalized.Length);
            }

            if (leftNumeric) return -1;
            if (rightNumeric) return 1;
            return string.CompareOrdinal(left, right);
        }
    }

    /// <summary>
    /// Sequential layout that mirrors the native structure; pointer-sized fields use nint so the
    /// layout follows the process bitness, and cbStruct tells the API the size passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
    }

    /// <summary>
    /// The path is marshalled as a UTF-16 pointer that StructureToPtr allocates and
    /// DestroyStructure frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// The Guid goes by pointer as the native signature expects; 0 means the signature verified,
    /// and any other value is the failure code.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WINTRUST_DATA data);
}
