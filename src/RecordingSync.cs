using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

/// <summary>
/// Recordings made on the website are copied to this PC, into the local recordings folder, once
/// each: the ones already fetched are remembered by <see cref="LocalRecordings"/>.
/// </summary>
internal sealed class RecordingSync
{
    private readonly MainForm _main;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecordingSync(MainForm main) => _main = main;

    /// <summary>Copies the server recordings not fetched before; one run at a time. Returns how many were copied.</summary>
    public async Task<int> RunAsync()
    {
        var api = _main.Api;
        if (api.Token == null || !await _gate.WaitAsync(0)) return 0;
        try
        {
            var list = await api.SendAsync("GET", "/recordings", null);
            var copied = 0;
            foreach (var rec in (list.Data?["recordings"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var id = rec["id"]!.GetValue<int>();
                if (LocalRecordings.Fetched(id)) continue;
                try
                {
                    await Fetch(api, rec["workspace_id"]!.GetValue<int>(), id,
                        rec["filename"]?.ToString() ?? $"RenbeLix recording {id}.webm", rec["title"]?.ToString());
                    copied++;
                }
                catch { /* tried again on the next run */ }
            }
            if (copied > 0) _main.Notify("recordings");
            return copied;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Downloads one server recording into the folder under a free name.</summary>
    public static async Task<JsonObject> Fetch(ApiClient api, int workspaceId, int id, string name, string? title)
    {
        var path = LocalRecordings.UniquePath(name);
        await api.DownloadAsync($"/workspaces/{workspaceId}/recordings/{id}/download", path);
        var file = Path.GetFileName(path);
        LocalRecordings.Remember(file, title ?? name, "server", id);
        return new JsonObject { ["name"] = file, ["title"] = title ?? name };
    }
}
