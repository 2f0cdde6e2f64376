/*
 * Runs a loopback HTTP server that serves the front-end files from the runtime "dist" folder and a
 * JSON API under /api/. A background loop accepts each request and hands it to HandleAsync on its
 * own task. HandleAsync sends it to the health check, to the static files, or to HandleApiAsync,
 * which resolves the session cookie to a user before dispatching to the auth, bootstrap, serial,
 * generation-job and project handlers. Sessions, per-user model configs received at login and
 * running generation jobs live only in memory, while users and projects are read and written
 * through LocalDataStore. StartAsync must run before anything is served, and Dispose cancels the
 * loop and the jobs and then stops the listener.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MelraBex.WebView2;

public sealed class LocalApiServer : IDisposable
{
    /// <summary>
    /// Holds the random session id that SetSession issues and that GetActor and Logout read back.
    /// </summary>
    private const string CookieName = "ai_programming_session";
    private readonly string runtimeDirectory;
    private readonly string webRoot;
    private readonly int port;
    private readonly Action<string> log;
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stopSignal = new();
    /// <summary>
    /// Keyed by session id. An entry is removed only by Logout or when GetActor finds it expired,
    /// so sessions that are never touched again stay here until the process exits.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionRecord> sessions = new();
    /// <summary>
    /// Keyed by local user id and filled at login only when the remote login returned a model
    /// config. EffectiveModelConfig falls back to ModelConfig.Default() for users with no entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModelConfig> runtimeModelConfigs = new();
    /// <summary>
    /// Keyed by job id. A job leaves this map only when a GET on it sees it finished, or never if
    /// nobody polls it.
    /// </summary>
    private readonly ConcurrentDictionary<string, GenerationJob> generationJobs = new();
    private readonly LocalDataStore store;
    private readonly NativeSerialService serialService;
    private Task? loopTask;

    /// <summary>
    /// Only derives paths and creates the store and serial service. No directory is created and
    /// nothing listens until StartAsync runs.
    /// </summary>
    public LocalApiServer(string runtimeDirectory, int port, Action<string> log)
    {
        this.runtimeDirectory = runtimeDirectory;
        webRoot = Path.Combine(runtimeDirectory, "dist");
        this.port = port;
        this.log = log;
        store = new LocalDataStore(Path.Combine(runtimeDirectory, "data", "data.json"));
        serialService = new NativeSerialService(Path.Combine(runtimeDirectory, "data"), log);
    }

    /// <summary>
    /// PrepareRuntime runs before the listener starts, so the toolchain config and data folders
    /// exist before the first request. The accept loop runs on the thread pool and the returned
    /// task is already complete, so awaiting it does not wait for the loop.
    /// </summary>
    public Task StartAsync()
    {
        PrepareRuntime();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        loopTask = Task.Run(() => ListenLoopAsync(stopSignal.Token));
        log($"Say2Do native local API listening on http://127.0.0.1:{port}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancelling the token first makes the loop treat the listener exceptions caused by Stop as
    /// shutdown and not log them. Jobs are cancelled but stay in generationJobs, and errors from
    /// stopping or closing the listener are ignored.
    /// </summary>
    public void Dispose()
    {
        stopSignal.Cancel();
        foreach (var job in generationJobs.Values)
            job.Cancel();
        serialService.Dispose();
        try
        {
            listener.Stop();
            listener.Close();
        }
        catch
        {
        }
        stopSignal.Dispose();
    }

    /// <summary>
    /// Rewrites arduino-cli.yaml on every start, so edits made by hand to that file do not survive
    /// a restart. For example, one extra package URL gives the line "  additional_urls:" followed
    /// by "    - " and the URL with forward slashes.
    /// </summary>
    private void PrepareRuntime()
    {
        StudioCatalog.EnsureCatalog(runtimeDirectory);
        var data = Path.Combine(runtimeDirectory, "data");
        var arduino = Path.Combine(runtimeDirectory, "arduino-data");
        var downloads = Path.Combine(runtimeDirectory, "arduino-cache");
        var user = Path.Combine(arduino, "sketchbook");
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(arduino);
        Directory.CreateDirectory(downloads);
        Directory.CreateDirectory(user);
        var additionalUrls = StudioCatalog.GetAdditionalPackageUrls();
        // With no extra URLs the key is still written, as an inline empty list, so the
        // board_manager section keeps the same shape.
        var additionalUrlsYaml = additionalUrls.Count == 0
            ? "  additional_urls: []"
            : string.Join('\n', new[] { "  additional_urls:" }.Concat(additionalUrls.Select(url => "    - " + ToYamlPath(url))));
        // The empty last element makes the joined text end with a newline.
        File.WriteAllText(Path.Combine(arduino, "arduino-cli.yaml"), string.Join('\n', [
            "board_manager:",
            additionalUrlsYaml,
            "directories:",
            "  data: " + ToYamlPath(arduino),
            "  downloads: " + ToYamlPath(downloads),
            "  user: " + ToYamlPath(user),
            "",
        ]), Encoding.UTF8);
    }

    /// <summary>
    /// Each accepted context is handed to its own task so a slow request never delays the next
    /// accept. The handler task is not awaited, and HandleAsync catches its own exceptions. Passing
    /// the token means no handler starts once shutdown has been signalled.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && listener.IsListening)
        {
            try
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context), token);
            }
            catch (HttpListenerException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                log($"Listener error: {ex}");
            }
        }
    }

    /// <summary>
    /// Any exception from routing or a handler becomes a 500 JSON reply carrying the exception
    /// message, and the output stream is always closed at the end.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            // Set on every response, static files included, so a reload always asks for the files
            // again.
            context.Response.Headers["Cache-Control"] = "no-cache";
            var method = context.Request.HttpMethod.ToUpperInvariant();
            var path = context.Request.Url?.AbsolutePath ?? "/";
            if (method == "GET" && path == "/health")
            {
                await JsonAsync(context, new JsonObject { ["ok"] = true });
                return;
            }
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                await HandleApiAsync(context, method, path);
                return;
            }
            await ServeStaticAsync(context, path);
        }
        catch (Exception ex)
        {
            log($"Request failed: {ex}");
            if (context.Response.OutputStream.CanWrite)
                await JsonAsync(context, new JsonObject { ["message"] = ex.Message }, 500);
        }
        finally
        {
            // Closing the stream is what completes the response. Handlers that only set a status
            // code, such as the 204 replies, depend on this close to send it.
            try { context.Response.OutputStream.Close(); } catch { }
        }
    }

    /// <summary>
    /// Login and logout are matched before the session check so they work without a cookie. Every
    /// other route needs a valid session and otherwise gets 401. A request that matches no route,
    /// including a method that does not fit a matched path, ends in the 404 at the bottom.
    /// </summary>
    private async Task HandleApiAsync(HttpListenerContext context, string method, string path)
    {
        if (method == "POST" && path == "/api/auth/login")
        {
            await LoginAsync(context);
            return;
        }
        if (method == "POST" && path == "/api/auth/logout")
        {
            Logout(context);
            context.Response.StatusCode = 204;
            return;
        }

        var actor = GetActor(context);
        if (actor is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "请先登录。" }, 401);
            return;
        }

        if (method == "POST" && path == "/api/auth/change-password")
        {
            await ChangePasswordAsync(context, actor);
            return;
        }

        if (method == "GET" && path == "/api/auth/me")
        {
            await JsonAsync(context, new JsonObject
            {
                ["user"] = actor,
                ["permissions"] = BuildPermissions(actor),
            });
            return;
        }
        if (method == "GET" && path == "/api/bootstrap")
        {
            await BootstrapAsync(context, actor);
            return;
        }
        // This is a prefix match, so every path starting with /api/serial is sent to the serial
        // handler, which returns its own 404 for unknown subpaths.
        if (path.StartsWith("/api/serial", StringComparison.OrdinalIgnoreCase))
        {
            await HandleSerialApiAsync(context, method, path);
            return;
        }
        if (path.StartsWith("/api/generation-jobs", StringComparison.OrdinalIgnoreCase))
        {
            await HandleGenerationJobApiAsync(context, method, path, actor);
            return;
        }
        if (method == "POST" && path == "/api/projects")
        {
            await CreateProjectAsync(context, actor);
            return;
        }
        if (method == "POST" && path == "/api/projects:import")
        {
            await ImportProjectAsync(context, actor);
            return;
        }

        // For "/api/projects/ab%20c/compile" the id group unescapes to "ab c" and the action is
        // "compile". With no suffix the action group is empty and compares equal to "". The regex
        // needs a slash after "projects", so "/api/projects:import" never reaches here.
        var projectMatch = Regex.Match(path, "^/api/projects/([^/]+)(?:/(generate|compile))?$");
        if (projectMatch.Success)
        {
            var projectId = Uri.UnescapeDataString(projectMatch.Groups[1].Value);
            var action = projectMatch.Groups[2].Value;
            if (method == "PATCH" && action == "")
            {
                await UpdateProjectAsync(context, actor, projectId);
                return;
            }
            if (method == "DELETE" && action == "")
            {
                // No lookup happens here first. What DeleteProject does with an id that is unknown
                // or not the actor's own decides the outcome, and the reply is 204 whenever it
                // does not throw.
                store.DeleteProject(actor, projectId);
                context.Response.StatusCode = 204;
                return;
            }
            if (method == "POST" && action == "generate")
            {
                await GenerateProjectAsync(context, actor, projectId);
                return;
            }
            if (method == "POST" && action == "compile")
            {
                await CompileProjectAsync(context, actor, projectId);
                return;
            }
        }

        // Model-config and admin routes are refused with 403 for every signed-in user, admins
        // included.
        if (path.StartsWith("/api/model-config", StringComparison.OrdinalIgnoreCase))
        {
            await JsonAsync(context, new JsonObject { ["message"] = "模型配置由平台统一下发。" }, 403);
            return;
        }
        if (path.StartsWith("/api/admin/", StringComparison.OrdinalIgnoreCase))
        {
            await JsonAsync(context, new JsonObject { ["message"] = "客户端版本不提供后台管理功能。" }, 403);
            return;
        }

        await JsonAsync(context, new JsonObject { ["message"] = "接口不存在。" }, 404);
    }

    /// <summary>
    /// Missing body fields fall back to defaults: empty port name and hex, 115200 baud for uploads,
    /// 9600 for the monitor, and the label "Arduino". A field of the wrong JSON type makes GetValue
    /// throw, which HandleAsync turns into a 500.
    /// </summary>
    private async Task HandleSerialApiAsync(HttpListenerContext context, string method, string path)
    {
        if (method == "GET" && path == "/api/serial/ports")
        {
            await JsonAsync(context, new JsonObject
            {
                ["ports"] = JsonSerializer.SerializeToNode(serialService.ListPorts(), JsonOptions.Write),
            });
            return;
        }
        if (method == "POST" && path == "/api/serial/upload")
        {
            var body = await ReadJsonAsync(context);
            var request = new SerialUploadRequest(
                body?["portName"]?.GetValue<string>() ?? "",
                body?["hex"]?.GetValue<string>() ?? "",
                body?["baudRate"]?.GetValue<int?>() ?? 115200,
                body?["boardLabel"]?.GetValue<string>() ?? "Arduino",
                body?["boardProfileId"]?.GetValue<string>() ?? "");
            var result = serialService.StartUpload(request);
            // Service results are turned into JSON with the shared write options, and a result
            // that serializes to null is sent as an empty object.
            await JsonAsync(context, JsonSerializer.SerializeToNode(result, JsonOptions.Write)?.AsObject() ?? new JsonObject());
            return;
        }
        // Upload progress is polled by the job id that StartUpload returned, and the id is
        // unescaped the same way as project ids.
        var uploadMatch = Regex.Match(path, "^/api/serial/upload/([^/]+)$");
        if (method == "GET" && uploadMatch.Success)
        {
            var jobId = Uri.UnescapeDataString(uploadMatch.Groups[1].Value);
            var result = serialService.ReadUploadProgress(jobId);
            await JsonAsync(context, JsonSerializer.SerializeToNode(result, JsonOptions.Write)?.AsObject() ?? new JsonObject());
            return;
        }
        if (method == "POST" && path == "/api/serial/monitor/open")
        {
            var body = await ReadJsonAsync(context);
            var portName = body?["portName"]?.GetValue<string>() ?? "";
            var baudRate = body?["baudRate"]?.GetValue<int?>() ?? 9600;
            var result = serialService.OpenMonitor(portName, baudRate);
            await JsonAsync(context, JsonSerializer.SerializeToNode(result, JsonOptions.Write)?.AsObject() ?? new JsonObject());
            return;
        }
        if (method == "GET" && path == "/api/serial/monitor/read")
        {
            await JsonAsync(context, new JsonObject
            {
                ["chunk"] = serialService.ReadMonitorChunk(),
            });
            return;
        }
        if (method == "POST" && path == "/api/serial/monitor/write")
        {
            var body = await ReadJsonAsync(context);
            serialService.WriteMonitor(body?["text"]?.GetValue<string>() ?? "");
            await JsonAsync(context, new JsonObject { ["ok"] = true });
            return;
        }
        if (method == "POST" && path == "/api/serial/monitor/close")
        {
            serialService.CloseMonitor();
            await JsonAsync(context, new JsonObject { ["ok"] = true });
            return;
        }
        await JsonAsync(context, new JsonObject { ["message"] = "串口接口不存在。" }, 404);
    }

    /// <summary>
    /// A job is visible to its owner and to admins. For anyone else it answers with the same 404 as
    /// a missing id, so the reply does not reveal whether the job exists.
    /// </summary>
    private async Task HandleGenerationJobApiAsync(HttpListenerContext context, string method, string path, JsonObject actor)
    {
        var match = Regex.Match(path, "^/api/generation-jobs/([^/]+)$");
        if (!match.Success)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "生成任务接口不存在。" }, 404);
            return;
        }
        var jobId = Uri.UnescapeDataString(match.Groups[1].Value);
        if (!generationJobs.TryGetValue(jobId, out var job) || !CanAccessGenerationJob(actor, job))
        {
            await JsonAsync(context, new JsonObject { ["message"] = "生成任务不存在或无权访问。" }, 404);
            return;
        }

        if (method == "GET")
        {
            // The snapshot is written before the Done check. Once a finished job has been read it
            // is removed and disposed, so its final state can be fetched once and any later GET
            // gets 404.
            await JsonAsync(context, job.ToJson());
            if (job.Done)
            {
                generationJobs.TryRemove(jobId, out _);
                job.Dispose();
            }
            return;
        }
        if (method == "DELETE")
        {
            // Cancelling does not remove the job, so a later GET can still report the cancelled
            // outcome after RunGenerationJobAsync has completed it.
            job.Cancel();
            await JsonAsync(context, job.ToJson());
            return;
        }

        await JsonAsync(context, new JsonObject { ["message"] = "生成任务接口不支持该操作。" }, 405);
    }

    /// <summary>
    /// Blank credentials get 400 without calling the remote service, and any failure from the
    /// remote login or the local upsert is sent as 401 with its message. On success the user is
    /// stored locally, the model config, if there is one, is cached under the local id, and a new
    /// session cookie is set.
    /// </summary>
    private async Task LoginAsync(HttpListenerContext context)
    {
        var body = await ReadJsonAsync(context);
        var loginId = body?["loginId"]?.GetValue<string>() ?? "";
        var password = body?["password"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(loginId) || string.IsNullOrWhiteSpace(password))
        {
            await JsonAsync(context, new JsonObject { ["message"] = "请输入账号和密码。" }, 400);
            return;
        }
        try
        {
            var remoteUser = await RemoteAuth.LoginAsync(AuthServerUrl(), loginId, password);
            var user = store.UpsertExternalUser(remoteUser);
            if (remoteUser.ModelConfig is not null)
                runtimeModelConfigs[user["id"]!.GetValue<string>()] = remoteUser.ModelConfig;
            SetSession(context, user);
            await JsonAsync(context, new JsonObject
            {
                ["user"] = user,
                ["permissions"] = BuildPermissions(user),
            });
        }
        catch (Exception ex)
        {
            await JsonAsync(context, new JsonObject { ["message"] = ex.Message }, 401);
        }
    }

    /// <summary>
    /// Only the new password is checked locally, with a minimum of 6 characters. The remote service
    /// is called with the actor's accountCode and decides whether the current password is right,
    /// and only after it succeeds is the local user marked as changed. That updated user replaces
    /// actor in the reply.
    /// </summary>
    private async Task ChangePasswordAsync(HttpListenerContext context, JsonObject actor)
    {
        var body = await ReadJsonAsync(context);
        var currentPassword = body?["currentPassword"]?.GetValue<string>() ?? "";
        var newPassword = body?["newPassword"]?.GetValue<string>() ?? "";
        if (newPassword.Length < 6)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "新密码至少 6 位。" }, 400);
            return;
        }
        try
        {
            await RemoteAuth.ChangePasswordAsync(AuthServerUrl(), actor["accountCode"]?.GetValue<string>() ?? "", currentPassword, newPassword);
            actor = store.MarkPasswordChanged(actor["id"]!.GetValue<string>());
            await JsonAsync(context, new JsonObject
            {
                ["user"] = actor,
                ["permissions"] = BuildPermissions(actor),
            });
        }
        catch (Exception ex)
        {
            await JsonAsync(context, new JsonObject { ["message"] = ex.Message }, 400);
        }
    }

    /// <summary>
    /// Cloning the first project and the catalog nodes is needed because a JsonNode can have only
    /// one parent. The same node cannot sit both in "projects" and in "currentProject", and the
    /// static catalog nodes must not be attached to a reply. The users list is always empty and the
    /// config scope is always "global".
    /// </summary>
    private async Task BootstrapAsync(HttpListenerContext context, JsonObject actor)
    {
        store.EnsureStarterProject(actor);
        var projects = store.ListProjects(actor);
        var currentProject = projects.Count > 0 ? projects[0]!.CloneNode() : null;
        var config = EffectiveModelConfig(actor);
        var status = await ArduinoToolchain.CheckAsync(runtimeDirectory);
        await JsonAsync(context, new JsonObject
        {
            ["user"] = actor,
            ["permissions"] = BuildPermissions(actor),
            ["boardProfiles"] = StudioCatalog.BoardProfiles.CloneNode(),
            ["hardwareTemplates"] = StudioCatalog.HardwareTemplates.CloneNode(),
            ["users"] = new JsonArray(),
            ["projects"] = projects,
            ["currentProject"] = currentProject,
            ["modelConfig"] = config.ToPublicJson(),
            ["modelConfigScope"] = "global",
            ["status"] = status,
        });
    }

    private async Task CreateProjectAsync(HttpListenerContext context, JsonObject actor)
    {
        var body = await ReadJsonAsync(context);
        // The user's existing project count is passed in so the default name carries the next
        // number. A supplied non-blank name replaces the default after trimming.
        var project = StudioCatalog.CreateDefaultProject(actor, store.ListProjects(actor).Count);
        var name = body?["name"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(name))
            project["name"] = name.Trim();
        var created = store.CreateProject(actor, project);
        // The reply is 201 with the project object that the store returned.
        await JsonAsync(context, new JsonObject { ["project"] = created }, 201);
    }

    /// <summary>
    /// The body must hold a "project" object. It is normalized for this actor and then validated,
    /// and any hardware error gives 400 with the error list, with nothing stored.
    /// </summary>
    private async Task ImportProjectAsync(HttpListenerContext context, JsonObject actor)
    {
        var body = await ReadJsonAsync(context);
        var sourceProject = body?["project"] as JsonObject;
        if (sourceProject is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "项目文件缺少 project 数据。" }, 400);
            return;
        }
        var project = StudioCatalog.NormalizeImportedProject(actor, sourceProject);
        var hardwareErrors = StudioCatalog.ValidateProjectHardware(project);
        if (hardwareErrors.Count > 0)
        {
            await JsonAsync(context, new JsonObject
            {
                ["message"] = "椤圭洰纭\uE0FF欢閰嶇疆鏃犳晥。",
                ["validationErrors"] = hardwareErrors,
            }, 400);
            return;
        }
        var created = store.CreateProject(actor, project);
        await JsonAsync(context, new JsonObject { ["project"] = created }, 201);
    }

    /// <summary>
    /// This is a partial update: only string values of name, the two prompt fields and
    /// boardProfileId are applied, and the hardware key is applied only when it is an array. Other
    /// keys and other value types are ignored.
    /// </summary>
    private async Task UpdateProjectAsync(HttpListenerContext context, JsonObject actor, string projectId)
    {
        var project = store.GetProject(actor, projectId);
        if (project is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "项目不存在或无权访问。" }, 404);
            return;
        }
        var body = await ReadJsonAsync(context);
        if (body is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "请求内容无效。" }, 400);
            return;
        }

        var hardwareChanged = false;
        if (body["name"] is JsonValue nameValue && nameValue.TryGetValue<string>(out var name))
            project["name"] = name;
        if (body["currentPrompt"] is JsonValue promptValue && promptValue.TryGetValue<string>(out var prompt))
            project["currentPrompt"] = prompt;
        if (body["currentRefinementPrompt"] is JsonValue refinementValue && refinementValue.TryGetValue<string>(out var refinement))
            project["currentRefinementPrompt"] = refinement;
        if (body["boardProfileId"] is JsonValue boardValue && boardValue.TryGetValue<string>(out var boardProfileId))
        {
            // The stored id, FQBN and label all come from the profile GetBoardProfile returns, not
            // from the request text.
            var board = StudioCatalog.GetBoardProfile(boardProfileId);
            project["boardProfileId"] = board["id"]!.GetValue<string>();
            project["boardFqbn"] = board["fqbn"]!.GetValue<string>();
            project["boardLabel"] = board["label"]!.GetValue<string>();
            hardwareChanged = true;
        }
        if (body["hardware"] is JsonArray hardware)
        {
            // Cloned because the array still belongs to the request body and cannot be attached to
            // the project as well.
            project["hardware"] = hardware.CloneNode();
            hardwareChanged = true;
        }
        // A board or hardware change makes the last build stale: the status goes back to idle and
        // the hex is removed, so an old binary cannot be uploaded for new wiring.
        if (hardwareChanged && project["generatedSketch"] is JsonObject generatedSketch)
        {
            generatedSketch["compileStatus"] = "idle";
            generatedSketch["compileMessage"] = "硬件配置已变更，请重新编译。";
            generatedSketch.Remove("hex");
        }
        // Unlike generate and compile, validation errors do not block saving here. They are
        // returned next to the saved project.
        var updatedValidationErrors = StudioCatalog.ValidateProjectHardware(project);

        var updated = store.UpdateProject(actor, project);
        await JsonAsync(context, new JsonObject
        {
            ["project"] = updated,
            ["validationErrors"] = updatedValidationErrors,
        });
    }

    /// <summary>
    /// Validation happens before the body is read, so a project with invalid hardware gets 400 and
    /// no job is created. The reply is 202 with a job id that the client polls on
    /// /api/generation-jobs.
    /// </summary>
    private async Task GenerateProjectAsync(HttpListenerContext context, JsonObject actor, string projectId)
    {
        var project = store.GetProject(actor, projectId);
        if (project is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "项目不存在或无权访问。" }, 404);
            return;
        }
        var validationErrors = StudioCatalog.ValidateProjectHardware(project);
        if (validationErrors.Count > 0)
        {
            await JsonAsync(context, new JsonObject
            {
                ["message"] = "请先修正硬件配置。",
                ["validationErrors"] = validationErrors,
            }, 400);
            return;
        }
        var body = await ReadJsonAsync(context);
        // Any mode other than "refine" means "fresh", and any generationMode other than "thinking"
        // means "fast". A missing prompt falls back to the project's currentPrompt and then to an
        // empty string.
        var mode = body?["mode"]?.GetValue<string>() == "refine" ? "refine" : "fresh";
        var generationMode = body?["generationMode"]?.GetValue<string>() == "thinking" ? "thinking" : "fast";
        var prompt = body?["prompt"]?.GetValue<string>() ?? project["currentPrompt"]?.GetValue<string>() ?? "";
        var refinementPrompt = body?["refinementPrompt"]?.GetValue<string>() ?? "";
        var job = new GenerationJob(Guid.NewGuid().ToString("N"), actor["id"]!.GetValue<string>(), actor["role"]?.GetValue<string>() ?? "student");
        // The job is registered before its task starts, so a poll sent right after the 202 already
        // finds it. A job whose actor has no role is recorded as "student".
        generationJobs[job.Id] = job;
        // The actor is cloned because the background task runs on after this request ends.
        _ = Task.Run(() => RunGenerationJobAsync(job, actor.CloneNode().AsObject(), project, mode, prompt, refinementPrompt, generationMode, EffectiveModelConfig(actor)));
        await JsonAsync(context, new JsonObject
        {
            ["jobId"] = job.Id,
            ["done"] = false,
        }, 202);
    }

    /// <summary>
    /// Every outcome goes through job.Complete. Cancellation is reported as not ok with status 200,
    /// a GenerationRequestException keeps its own status code, and any other exception gives 500.
    /// </summary>
    private async Task RunGenerationJobAsync(
        GenerationJob job,
        JsonObject actor,
        JsonObject project,
        string mode,
        string prompt,
        string refinementPrompt,
        string generationMode,
        ModelConfig config)
    {
        try
        {
            job.Append("已开始生成代码。");
            var generated = await ModelGenerator.GenerateAsync(
                project,
                prompt,
                refinementPrompt,
                generationMode,
                mode,
                config,
                job.Token);
            // Checked again after the model returns, so a cancel that arrives just then does not
            // save the generated result.
            job.Token.ThrowIfCancellationRequested();
            var updatedProject = store.UpdateProject(
                actor,
                StudioCatalog.ApplyGeneration(project, mode, prompt, refinementPrompt, generated));
            job.Complete(true, "生成完成。", updatedProject, generated, 200);
        }
        catch (OperationCanceledException)
        {
            job.Complete(false, "已取消生成。", null, null, 200);
        }
        catch (GenerationRequestException ex)
        {
            job.Complete(false, ex.Message, null, null, ex.StatusCode);
        }
        catch (Exception ex)
        {
            job.Complete(false, ex.Message, null, null, 500);
        }
    }

    private static bool CanAccessGenerationJob(JsonObject actor, GenerationJob job)
    {
        return actor["role"]?.GetValue<string>() == "admin" || actor["id"]?.GetValue<string>() == job.ActorId;
    }

    /// <summary>
    /// Expects the project to already hold a generatedSketch object, because the result is written
    /// into it. The hex is replaced only when the build reports ok and returns one, so a failed
    /// build leaves any earlier hex in place. The reply is the toolchain result with the saved
    /// project added.
    /// </summary>
    private async Task CompileProjectAsync(HttpListenerContext context, JsonObject actor, string projectId)
    {
        var project = store.GetProject(actor, projectId);
        if (project is null)
        {
            await JsonAsync(context, new JsonObject { ["message"] = "项目不存在或无权访问。" }, 404);
            return;
        }
        var validationErrors = StudioCatalog.ValidateProjectHardware(project);
        if (validationErrors.Count > 0)
        {
            await JsonAsync(context, new JsonObject
            {
                ["message"] = "请先修正硬件配置。",
                ["validationErrors"] = validationErrors,
            }, 400);
            return;
        }
        var result = await ArduinoToolchain.CompileAsync(runtimeDirectory, project);
        var generatedSketch = project["generatedSketch"]!.AsObject();
        generatedSketch["compileStatus"] = result["compileStatus"]!.GetValue<string>();
        generatedSketch["compileMessage"] = result["message"]!.GetValue<string>();
        if (result["compiledAt"] is JsonValue compiledAt)
            generatedSketch["lastCompiledAt"] = compiledAt.GetValue<string>();
        if ((result["ok"]?.GetValue<bool>() ?? false) && result["hex"] is JsonValue hex)
            generatedSketch["hex"] = hex.GetValue<string>();
        var updated = store.UpdateProject(actor, project);
        result["project"] = updated;
        await JsonAsync(context, result);
    }

    /// <summary>
    /// Expired sessions are removed only when a request presents them. The user is read from the
    /// store on each request, so changes to the stored user, such as its role, apply without
    /// logging in again.
    /// </summary>
    private JsonObject? GetActor(HttpListenerContext context)
    {
        var sessionId = context.Request.Cookies[CookieName]?.Value;
        if (string.IsNullOrWhiteSpace(sessionId) || !sessions.TryGetValue(sessionId, out var session))
            return null;
        if (session.ExpiresAt < DateTimeOffset.UtcNow)
        {
            sessions.TryRemove(sessionId, out _);
            return null;
        }
        return store.GetUser(session.UserId);
    }

    /// <summary>
    /// Each login creates a new session that lasts 12 hours, and the cookie expires at the same
    /// moment. Earlier sessions of the same user stay valid until they expire or log out.
    /// </summary>
    private void SetSession(HttpListenerContext context, JsonObject user)
    {
        var sessionId = Guid.NewGuid().ToString("N");
        var expiresAt = DateTimeOffset.UtcNow.AddHours(12);
        sessions[sessionId] = new SessionRecord(user["id"]!.GetValue<string>(), expiresAt);
        var cookie = new Cookie(CookieName, sessionId, "/")
        {
            HttpOnly = true,
            Expires = expiresAt.LocalDateTime,
        };
        context.Response.Cookies.Add(cookie);
    }

    /// <summary>
    /// The model config cache is keyed by user, so logging out of one session removes it for every
    /// other session of that user too. An already expired empty cookie is always sent to clear the
    /// browser copy, even when no session was found.
    /// </summary>
    private void Logout(HttpListenerContext context)
    {
        var sessionId = context.Request.Cookies[CookieName]?.Value;
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            if (sessions.TryGetValue(sessionId, out var session))
                runtimeModelConfigs.TryRemove(session.UserId, out _);
            sessions.TryRemove(sessionId, out _);
        }
        context.Response.Cookies.Add(new Cookie(CookieName, "", "/") { Expires = DateTime.Now.AddDays(-1) });
    }

    private ModelConfig EffectiveModelConfig(JsonObject actor)
    {
        var userId = actor["id"]!.GetValue<string>();
        return runtimeModelConfigs.TryGetValue(userId, out var config) ? config : ModelConfig.Default();
    }

    /// <summary>
    /// All three flags come from the single "admin" role check.
    /// </summary>
    private static JsonObject BuildPermissions(JsonObject user)
    {
        var isAdmin = user["role"]?.GetValue<string>() == "admin";
        return new JsonObject
        {
            ["canManageUsers"] = isAdmin,
            ["canManageModelConfig"] = isAdmin,
            ["canViewAllProjects"] = isAdmin,
        };
    }

    /// <summary>
    /// "/" maps to index.html. Any resolved path outside the web root, or one that does not exist,
    /// also gets index.html, so a client route like "/app/settings" loads the page shell. The
    /// content type then follows the served file's extension.
    /// </summary>
    private async Task ServeStaticAsync(HttpListenerContext context, string requestPath)
    {
        var localPath = requestPath == "/" ? "/index.html" : requestPath;
        localPath = Uri.UnescapeDataString(localPath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var filePath = Path.GetFullPath(Path.Combine(webRoot, localPath));
        if (!filePath.StartsWith(Path.GetFullPath(webRoot), StringComparison.OrdinalIgnoreCase) || !File.Exists(filePath))
            filePath = Path.Combine(webRoot, "index.html");
        context.Response.ContentType = ContentTypeFor(filePath);
        using var file = File.OpenRead(filePath);
        context.Response.ContentLength64 = file.Length;
        await file.CopyToAsync(context.Response.OutputStream);
    }

    /// <summary>
    /// An empty body gives an empty object, so callers' lookups fall back to their defaults. A body
    /// that is the literal null gives null, which UpdateProjectAsync answers with 400. Any other
    /// non-object JSON makes AsObject throw, which becomes a 500.
    /// </summary>
    private static async Task<JsonObject?> ReadJsonAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
        var raw = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(raw))
            return new JsonObject();
        return JsonNode.Parse(raw)?.AsObject();
    }

    /// <summary>
    /// The status code and length are set before any bytes are written, so this must be the first
    /// write to the response and can be used only once per response.
    /// </summary>
    private static async Task JsonAsync(HttpListenerContext context, JsonNode payload, int statusCode = 200)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString(JsonOptions.Write));
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// The environment variable, when set, overrides the built-in address. The trailing slash is
    /// trimmed so the auth code can append paths to it.
    /// </summary>
    private static string AuthServerUrl()
    {
        return (Environment.GetEnvironmentVariable("AI_PROGRAMMING_AUTH_SERVER_URL")
            ?? "https://login.example").TrimEnd('/');
    }

    /// <summary>
    /// Turns a Windows path like C:\rt\arduino-data into C:/rt/arduino-data, which can be written
    /// in the YAML file without escaping.
    /// </summary>
    private static string ToYamlPath(string value)
    {
        return value.Replace('\\', '/');
    }

    /// <summary>
    /// The match ignores case, so ".JS" and ".js" give the same type, and unlisted extensions are
    /// sent as application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".json" => "application/json; charset=utf-8",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// ExpiresAt is an absolute UTC time that GetActor compares with the current time on each
    /// request.
    /// </summary>
    private sealed record SessionRecord(string UserId, DateTimeOffset ExpiresAt);
}
