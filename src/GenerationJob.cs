using System.Text.Json.Nodes;

namespace MelraBex.WebView2;

/// <summary>
/// State of one background code generation; every field is read or written only under gate, as in
/// SerialUploadJob. Unlike an upload job, ToJson returns all log lines each time.
/// </summary>
internal sealed class GenerationJob : IDisposable
{
    private readonly object gate = new();
    private readonly List<string> logs = new();
    private readonly CancellationTokenSource cancellation = new();
    private bool done;
    private bool reportedDone;
    private bool ok;
    private string message = "";
    private int statusCode = 202;
    private JsonObject? project;
    private JsonObject? sketch;

    public GenerationJob(string id, string actorId, string actorRole)
    {
        Id = id;
        ActorId = actorId;
        Token = cancellation.Token;
    }

    public string Id { get; }

    public string ActorId { get; }

    public CancellationToken Token { get; }

    /// <summary>
    /// What the last ToJson showed, not the live state: the server drops a job once Done is true
    /// after sending ToJson, and a job that finished in between must still reach the poller.
    /// </summary>
    public bool Done
    {
        get
        {
            lock (gate) return reportedDone;
        }
    }

    public void Append(string line)
    {
        lock (gate) logs.Add(line);
    }

    public void Complete(bool succeeded, string resultMessage, JsonObject? resultProject, JsonObject? resultSketch, int resultStatusCode)
    {
        lock (gate)
        {
            done = true;
            ok = succeeded;
            message = resultMessage;
            project = resultProject;
            sketch = resultSketch;
            statusCode = resultStatusCode;
        }
    }

    /// <summary>
    /// A finished job may already be disposed, so only a running job is signalled.
    /// </summary>
    public void Cancel()
    {
        lock (gate)
        {
            if (!done) cancellation.Cancel();
        }
    }

    public JsonObject ToJson()
    {
        lock (gate)
        {
            reportedDone = done;
            var lines = new JsonArray();
            foreach (var line in logs) lines.Add(line);
            return new JsonObject
            {
                ["jobId"] = Id,
                ["done"] = done,
                ["ok"] = ok,
                ["message"] = message,
                ["statusCode"] = statusCode,
                ["logs"] = lines,
                ["project"] = project?.CloneNode(),
                ["generatedSketch"] = sketch?.CloneNode(),
            };
        }
    }

    public void Dispose() => cancellation.Dispose();
}
