using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Lorvoria.Desktop;

/// <summary>
/// Recordings made in the app are written to this PC as they record (no upload), held here until
/// you save them wherever you like. Recordings downloaded from the website are kept in the same folder.
/// </summary>
internal static class LocalRecordings
{
    private static readonly object Gate = new();

    /// <summary>Where downloaded recordings live.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "OptaMeet");

    private static string IndexPath => Path.Combine(AppPaths.Root, "recordings.json");

    private static JsonObject Index()
    {
        lock (Gate)
        {
            // A missing file, unreadable JSON or a non-object root all fall back to a fresh index.
            try { if (File.Exists(IndexPath) && JsonNode.Parse(File.ReadAllText(IndexPath)) is JsonObject o) return o; }
            catch { /* keep a fresh index */ }
            return new JsonObject { ["files"] = new JsonObject(), ["fetched"] = new JsonArray() };
        }
    }

    private static void SaveIndex(JsonObject index)
    {
        lock (Gate) { AppPaths.Ensure(); File.WriteAllText(IndexPath, index.ToJsonString()); }
    }

    /// <summary>Did this server recording's download start before?</summary>
    public static bool Fetched(int id) =>
        (Index()["fetched"] as JsonArray ?? new JsonArray()).Any(n => n != null && n.GetValue<int>() == id);

    /// <summary>Remember a recording's title, and (for server recordings) that it's been fetched.</summary>
    public static void Remember(string name, string title, string source, int? serverId = null)
    {
        var index = Index();
        var files = index["files"] as JsonObject ?? new JsonObject();
        files[name] = new JsonObject { ["title"] = title, ["source"] = source, ["saved_at"] = DateTimeOffset.Now.ToString("o") };
        index["files"] = files;
        if (serverId is int id)
        {
            var fetched = index["fetched"] as JsonArray ?? new JsonArray();
            // Each server id is kept once, however often the recording is fetched.
            if (!fetched.Any(n => n != null && n.GetValue<int>() == id)) fetched.Add(id);
            index["fetched"] = fetched;
        }
        SaveIndex(index);
    }

    /// <summary>The file a stored name points to - it must be inside the folder and on disk.</summary>
    public static string PathOf(string name)
    {
        // GetFileName drops any directory part, so a name cannot point outside the folder.
        var clean = Path.GetFileName(name ?? "");
        var path = Path.Combine(Folder, clean);
        if (clean.Length == 0 || !File.Exists(path)) throw new FileNotFoundException("That recording isn't on this PC any more.");
        return path;
    }

    /// <summary>A file name in the folder that isn't taken yet.</summary>
    public static string UniquePath(string name)
    {
        Directory.CreateDirectory(Folder);
        var clean = Path.GetFileName(name) is { Length: > 0 } n ? n : "OptaMeet recording.webm";
        foreach (var c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '-');
        var path = Path.Combine(Folder, clean);
        // Numbering starts at 2: "a.webm" becomes "a (2).webm", then "a (3).webm".
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(clean)} ({i}){Path.GetExtension(clean)}");
        return path;
    }

    /// <summary>Everything saved here, newest first, for the Recordings page.</summary>
    public static JsonArray List()
    {
        var files = Index()["files"] as JsonObject ?? new JsonObject();
        var list = new JsonArray();
        if (!Directory.Exists(Folder)) return list;
        // Files that are still being written are left out of the list.
        foreach (var f in new DirectoryInfo(Folder).GetFiles().Where(f => !f.Name.EndsWith(".part") && !f.Name.EndsWith(".recording")).OrderByDescending(f => f.LastWriteTimeUtc))
        {
            var meta = files[f.Name] as JsonObject;
            list.Add(new JsonObject
            {
                ["name"] = f.Name,
                ["title"] = meta?["title"]?.ToString() ?? Path.GetFileNameWithoutExtension(f.Name),
                ["source"] = meta?["source"]?.ToString() ?? "meeting",
                ["kind"] = f.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "transcript" : "video",
                ["size"] = f.Length,
                ["saved_at"] = meta?["saved_at"]?.ToString() ?? new DateTimeOffset(f.LastWriteTimeUtc).ToString("o"),
            });
        }
        return list;
    }

    public static void Delete(string name)
    {
        File.Delete(PathOf(name));
        var index = Index();
        (index["files"] as JsonObject)?.Remove(Path.GetFileName(name));
        SaveIndex(index);
    }

    /// <summary>Remove saved recordings older than this many days (all of them for 0 or less).</summary>
    public static int Cleanup(int days)
    {
        if (!Directory.Exists(Folder)) return 0;
        // A negative day count is treated as 0. With 30, files last written more than 30 days ago
        // are removed.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, days));
        var removed = 0;
        foreach (var f in new DirectoryInfo(Folder).GetFiles())
        {
            // When days is 0 or less every file is deleted, whatever its age.
            if (days > 0 && f.LastWriteTimeUtc > cutoff) continue;
            // A file that cannot be deleted is skipped and not counted.
            try { f.Delete(); removed++; } catch { /* in use */ }
        }
        return removed;
    }

    /// <summary>
    /// A save from the meeting page looks like a recording only when it's one - the website's
    /// downloads (they're blobs) or a .webm/.mp4/.txt file - so anything else saves itself as before.
    /// </summary>
    public static void SaveDownload(CoreWebView2DownloadStartingEventArgs e, MainForm main)
    {
        var name = Path.GetFileName(e.ResultFilePath);
        var uri = e.DownloadOperation.Uri;

        // The control installer offered by the website isn't needed here: the app already
        // handles control itself, so that download is cancelled.
        if (name.Contains("Control", StringComparison.OrdinalIgnoreCase)
            && (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
        {
            e.Cancel = true;
            return;
        }

        // Blob URLs and "/recordings/" paths count as recordings whatever the file extension.
        var recording = uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
            || uri.Contains("/recordings/", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        if (!recording) return;

        var target = UniquePath(name);
        e.ResultFilePath = target;
        // Marking the download handled keeps WebView2 from showing its own download UI.
        e.Handled = true;
        var op = e.DownloadOperation;
        op.StateChanged += (_, _) =>
        {
            // StateChanged also fires on interruption. Only a completed download is indexed.
            if (op.State != CoreWebView2DownloadState.Completed) return;
            Remember(Path.GetFileName(target), Path.GetFileNameWithoutExtension(target), "meeting");
            main.Notify("recordings");
        };
    }
}

/// <summary>
/// Recording made in the app: the video playing in this window (plus everyone's voices and, if
/// shared, the screen) is written straight to a .recording file here, so nothing is ever held in memory
/// or sent to a server. Finishing it just renames the file. If the app stops mid-way, the .recording
/// file is left behind and recovered automatically the next time the app starts.
/// </summary>
internal sealed class LiveRecordings
{
    private const string Suffix = ".recording";
    private readonly MainForm _main;
    private readonly Dictionary<long, (FileStream Stream, string Target, string Title)> _open = new();

    public LiveRecordings(MainForm main) => _main = main;

    public void Start(long id, string type, string title)
    {
        if (_open.ContainsKey(id)) return;
        // The title is capped at 120 characters, and characters not allowed in file names become
        // '-'.
        var name = string.Concat((string.IsNullOrWhiteSpace(title) ? "Meeting" : title.Trim()).Take(120).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        // A null type, or one without "mp4", gives webm.
        var ext = (type ?? "").Contains("mp4") ? "mp4" : "webm";
        var target = LocalRecordings.UniquePath($"{name} {DateTime.Now:yyyy-MM-dd HHmm}.{ext}");
        // The ".recording" suffix keeps this file out of List until Finish renames it.
        // FileShare.Read still lets others read it while it is written.
        _open[id] = (new FileStream(target + Suffix, FileMode.Create, FileAccess.Write, FileShare.Read), target, name);
    }

    /// <summary>Pieces normally arrive in order; the offset puts them back right if that changes.</summary>
    public void Write(long id, long offset, string base64)
    {
        if (!_open.TryGetValue(id, out var rec) || string.IsNullOrEmpty(base64)) return;
        var bytes = Convert.FromBase64String(base64);
        // Each piece is written at its own offset, so pieces that arrive out of order still land
        // in place.
        rec.Stream.Seek(offset, SeekOrigin.Begin);
        rec.Stream.Write(bytes, 0, bytes.Length);
        // Flushing after every piece keeps what has been written on disk if the app stops, ready
        // for Recover.
        rec.Stream.Flush();
    }

    public void Finish(long id)
    {
        // An unknown or already finished id does nothing, so calling Finish twice is harmless.
        if (!_open.Remove(id, out var rec)) return;
        rec.Stream.Dispose();
        try
        {
            // An empty file means no pieces arrived, so it is removed and nothing is added to the
            // index.
            if (new FileInfo(rec.Target + Suffix).Length == 0) { File.Delete(rec.Target + Suffix); return; }
            // Overwrites, because the target name was only checked as free when the recording
            // started.
            File.Move(rec.Target + Suffix, rec.Target, true);
            LocalRecordings.Remember(Path.GetFileName(rec.Target), rec.Title, "app");
            _main.Notify("recordings");
        }
        catch { /* left as a .recording file, recovered at next start */ }
    }

    /// <summary>The app is closing: anything still recording is saved as it is so far.</summary>
    public void FinishAll()
    {
        // The keys are copied first because Finish removes entries from _open.
        foreach (var id in _open.Keys.ToList()) Finish(id);
    }

    /// <summary>A recording the app stopped during: keep what's there so far, at startup.</summary>
    public static void Recover()
    {
        try
        {
            if (!Directory.Exists(LocalRecordings.Folder)) return;
            foreach (var part in Directory.GetFiles(LocalRecordings.Folder, "*" + Suffix))
            {
                // Strips only the trailing ".recording", so "Team 2024-05-01 0930.webm.recording"
                // becomes "Team 2024-05-01 0930.webm".
                var target = part[..^Suffix.Length];
                if (new FileInfo(part).Length == 0) { File.Delete(part); continue; }
                // A finished file may already hold this name, so the recovered one takes the next
                // free name, such as "… (2).webm".
                if (File.Exists(target)) target = LocalRecordings.UniquePath(Path.GetFileName(target));
                File.Move(part, target);
                LocalRecordings.Remember(Path.GetFileName(target), Path.GetFileNameWithoutExtension(target) + " (recovered)", "app");
            }
        }
        catch { /* nothing to recover */ }
    }
}
