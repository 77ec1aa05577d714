/*
 * Checks a remote JSON manifest for a newer version and downloads the installer it names. The
 * installer is cached only after its SHA-256 matches the manifest and Windows reports a valid
 * Authenticode signature from the expected publisher. CheckAsync fills Latest, Notes and the held
 * manifest, then looks for an already verified cached installer. DownloadAsync is serialized by a
 * semaphore and runs a check first if no manifest is held. It streams the download to a .part
 * file, verifies it, then renames it and writes a .sha256 sidecar. PendingAtStartup re-verifies
 * the newest cached version above Current, and Launch runs an installer with silent switches.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

/// <summary>
/// Self-updates through a published manifest.
///
///  • The manifest (a JSON asset on the release) names one version, one URL and one SHA-256.
///  • Download → hash match → Authenticode signature check → cache the installer.
///  • The cached installer is then run silently, optionally asking it to relaunch the app.
/// </summary>
internal sealed class Updater
{
    private static string ManifestUrl => Product.Manifest;
    private static string Dir => Path.Combine(AppPaths.Root, "updates");

    public Version Current { get; } = Version.Parse(ApiClient.Version);
    public Version? Latest { get; private set; }
    public string Notes { get; private set; } = "";
    public string? ReadyInstaller { get; private set; }
    public DateTimeOffset? CheckedAt { get; private set; }
    public string? Error { get; private set; }
    public bool Downloading { get; private set; }
    /// <summary>
    /// Stays false until a check has parsed a version, and a version equal to Current does not
    /// count as available.
    /// </summary>
    public bool Available => Latest is not null && Latest > Current;

    /// <summary>
    /// The ten-minute timeout also covers the whole installer download, because DownloadAsync uses
    /// this same client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// It has one permit, so a second DownloadAsync waits for the first to finish and then returns
    /// ReadyInstaller through the early-return path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until a CheckAsync succeeds; FindVerified compares cached hashes against its sha256
    /// entry.
    /// </summary>
    private JsonObject? _manifest;

    public Updater()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("OptaMeetDesktop/" + ApiClient.Version);
    }

    /// <summary>
    /// Versions are formatted with three components, such as 2.1.0, and checkedAt is in Unix
    /// milliseconds, or null before any check.
    /// </summary>
    public JsonObject Status() => new()
    {
        ["current"] = Current.ToString(3),
        ["latest"] = Latest?.ToString(3),
        ["available"] = Available,
        ["ready"] = ReadyInstaller is not null,
        ["downloading"] = Downloading,
        ["notes"] = Notes,
        ["checkedAt"] = CheckedAt?.ToUnixTimeMilliseconds(),
        ["error"] = Error,
    };

    /// <summary>
    /// Never throws; failures go to Error, and Latest, Notes and the held manifest keep their
    /// previous values.
    /// </summary>
    public async Task CheckAsync()
    {
        try
        {
            // A cache-busting query that changes every five minutes.
            var url = $"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 300}";
            // The t value uses integer division, so 999,900 and 1,000,199 seconds both give
            // t=3333.
            var json = JsonNode.Parse(await _http.GetStringAsync(url)) as JsonObject
                       ?? throw new InvalidDataException("Bad update manifest");
            // A missing or unparsable version throws into the catch, whose message then becomes
            // Error.
            Latest = Version.Parse(json["version"]!.ToString());
            Notes = json["notes"]?.ToString() ?? "";
            _manifest = json;
            Error = null;
            // Recomputed on every successful check, so this becomes null unless a verified
            // installer for this exact version is cached.
            ReadyInstaller = FindVerified(Latest);
        }
        catch (Exception e)
        {
            // Network failures get a fixed hint, while any other exception contributes its own
            // message.
            Error = "Couldn't check for updates. " + (e is HttpRequestException ? "Check your internet connection." : e.Message);
        }
        // Set even after a failure, so Status shows when the last attempt happened.
        CheckedAt = DateTimeOffset.UtcNow;
    }

    public async Task<string> DownloadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A manifest from an earlier check is reused, so this only fetches when none is held.
            if (_manifest is null || Latest is null) await CheckAsync();
            // If the check failed before any manifest arrived, the exception carries Error;
            // otherwise there is nothing newer.
            if (!Available || _manifest is null || Latest is null)
                throw new InvalidOperationException(_manifest is null ? Error : "OptaMeet is up to date.");
            if (ReadyInstaller is not null) return ReadyInstaller;

            // Reset in the finally block, so it also returns to false when verification throws.
            Downloading = true;
            Directory.CreateDirectory(Dir);
            // Stale partials don't matter — nothing references them.
            foreach (var old in Directory.GetFiles(Dir, "*.part")) File.Delete(old);

            // Accepts only an absolute HTTPS URL whose host is one fixed domain or a subdomain of
            // it.
            if (!Uri.TryCreate(_manifest["url"]!.ToString(), UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || (uri.Host != "vendor.example" && !uri.Host.EndsWith(".vendor.example")))
                throw new InvalidDataException("The update link isn't an Lorvoria address.");
            // Lowercased to match Sha256's output; only the length is checked, and 64 is the hex
            // length of a SHA-256 digest.
            var expected = (_manifest["sha256"]?.ToString() ?? "").Trim().ToLowerInvariant();
            if (expected.Length != 64) throw new InvalidDataException("The update manifest has no checksum.");

            // The file name embeds the three-part version that PendingAtStartup parses back out.
            var target = Path.Combine(Dir, $"OptaMeetSetup-{Latest.ToString(3)}.exe");
            var part = target + ".part";

            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // installer in memory.
            using (var res = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                using var src = await res.Content.ReadAsStreamAsync();
                using var dst = File.Create(part);
                await src.CopyToAsync(dst);
            }

            // Runs after the using block above has closed the .part file.
            if (Sha256(part) != expected)
            {
                // Rejected files are removed so no later check can pick them up.
                File.Delete(part);
                throw new InvalidDataException("The downloaded update didn't match its checksum, so it wasn't installed.");
            }
            if (!SignedByLorvoria(part))
            {
                File.Delete(part);
                throw new InvalidDataException("The downloaded update isn't signed by Lorvoria LLC, so it wasn't installed.");
            }

            // The final name appears only after both checks pass, and it overwrites an earlier
            // file of the same version.
            File.Move(part, target, overwrite: true);
            // The sidecar holds the verified hash that FindVerified checks on later runs.
            File.WriteAllText(target + ".sha256", expected);
            ReadyInstaller = target;
            return target;
        }
        finally { Downloading = false; _gate.Release(); }
    }

    /// <summary>Start the installer silently; caller then exits.</summary>
    public static void Launch(string installer, bool relaunch)
        => Process.Start(new ProcessStartInfo(installer, relaunch ? "/S /RELAUNCH" : "/S") { UseShellExecute = false });

    /// <summary>
    /// Any update left in the cache from an interrupted run.
    ///
    /// Re-verified against its own recorded SHA-256 on every launch (entries already in the
    /// CURRENT manifest are checked against the manifest too), so nothing is ever run that
    /// doesn't match a checksum the server published.
    /// </summary>
    public string? PendingAtStartup()
    {
        try
        {
            if (!Directory.Exists(Dir)) return null;
            string? best = null;
            Version? bestV = null;
            // Each cached installer name is matched, and entries whose version does not parse are
            // skipped.
            foreach (var f in Directory.GetFiles(Dir, "OptaMeetSetup-*.exe"))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                if (!Version.TryParse(name["OptaMeetSetup-".Length..], out var v)) continue;
                // Stale versions are removed with their sidecar; when running 2.1.0, a cached
                // 2.1.0 or 2.0.5 is deleted.
                if (v <= Current) { TryDelete(f); TryDelete(f + ".sha256"); continue; }
                if (bestV is null || v > bestV) { best = f; bestV = v; }
            }
            // Only the newest candidate is verified; if it fails, null is returned and older
            // candidates are not tried.
            return best is not null && bestV is not null && FindVerified(bestV) == best ? best : null;
        }
        catch { return null; }
    }

    private string? FindVerified(Version v)
    {
        var path = Path.Combine(Dir, $"OptaMeetSetup-{v.ToString(3)}.exe");
        try
        {
            // Both the installer and its sidecar must exist, or the cached entry is ignored.
            if (!File.Exists(path) || !File.Exists(path + ".sha256")) return null;
            var recorded = File.ReadAllText(path + ".sha256").Trim();
            // If the version is STILL in the current manifest, demand the manifest's hash too.
            if (_manifest?["sha256"] is { } m && !m.ToString().Equals(recorded, StringComparison.OrdinalIgnoreCase)) return null;
            // Recomputes the hash on every call and also repeats the signature check before
            // returning the path.
            return Sha256(path) == recorded && SignedByLorvoria(path) ? path : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Delete failures are swallowed, so cleanup never aborts the startup scan.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        // Produces the same 64-character lowercase hex form that DownloadAsync expects.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>The organisation part the signing certificate's subject must carry.</summary>
    const string Publisher = "O=Lorvoria LLC";

    /// <summary>
    /// A file is accepted only if WinTrust reports a valid Authenticode signature and the
    /// leaf signing certificate's subject names the publisher.
    /// </summary>
    private static bool SignedByLorvoria(string path)
    {
        // The certificate subject is read only after WinTrust accepts the signature.
        if (!WinTrust.Verify(path)) return false;
        try
        {
            // Any failure reading the embedded certificate yields false instead of an exception.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // Subject parts are split on commas and trimmed, and one must equal Publisher exactly.
            return cert.Subject.Split(',').Select(p => p.Trim()).Contains(Publisher);
        }
        catch { return false; }
    }

    private static class WinTrust
    {
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref Data data);

        static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        public static bool Verify(string path)
        {
            var file = new FileInfo { cbStruct = (uint)Marshal.SizeOf<FileInfo>(), pcwszFilePath = path };
            // The file info is copied to unmanaged memory because Data refers to it through the
            // pFile pointer.
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                var data = new Data
                {
                    cbStruct = (uint)Marshal.SizeOf<Data>(),
                    dwUIChoice = 2,           // WTD_UI_NONE
                    fdwRevocationChecks = 0,  // WTD_REVOKE_NONE
                    dwUnionChoice = 1,        // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwStateAction = 1,        // WTD_STATEACTION_VERIFY
                    dwProvFlags = 0x1000,     // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                // A result of zero means the signature verified, and every other value counts as
                // failure.
                var result = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);
                // The second call, with the close action, releases the state that the verify call
                // stored in hWVTStateData; its result is ignored.
                data.dwStateAction = 2;       // WTD_STATEACTION_CLOSE
                WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);
                return result == 0;
            }
            finally
            {
                // This frees the unmanaged string marshalled for pcwszFilePath before the buffer
                // itself is released.
                Marshal.DestroyStructure<FileInfo>(filePtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }

        /// <summary>
        /// Fields must stay in this order to match the native WINTRUST_DATA layout that
        /// WinVerifyTrust reads.
        /// </summary>
        struct Data
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            /// <summary>
            /// The verify call fills this field and the close call reads it, which is why the same
            /// instance is passed by ref both times.
            /// </summary>
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        /// <summary>WINTRUST_DATA points at a union; only the file variant is used here.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo { public uint cbStruct; public string pcwszFilePath; public nint hFile; public nint pgKnownSubject; }
    }
}
