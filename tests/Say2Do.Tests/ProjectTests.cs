/*
 * Drives the local API's project workflow over HTTP through ApiSession: first-run bootstrap,
 * creation and default naming, import, editing with hardware validation, soft deletion, concurrent
 * requests, per-user isolation and what survives a restart. Each test signs in against its own
 * runtime folder and checks both the JSON responses and the data.json file the server writes
 * there.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Say2Do.Tests;

public class ProjectTests
{
    /// <summary>
    /// Builds one enabled entry per tuple with its pin under the signal key; e.g. ("led", "LED",
    /// "D2") gives {type: led, label: LED, enabled: true, pins: {signal: D2}}.
    /// </summary>
    internal static JsonArray Hardware(params (string Type, string Label, string Pin)[] items)
    {
        var hardware = new JsonArray();
        foreach (var (type, label, pin) in items)
            hardware.Add(new JsonObject { ["type"] = type, ["label"] = label, ["enabled"] = true, ["pins"] = new JsonObject { ["signal"] = pin } });
        return hardware;
    }

    [Fact]
    public async Task BootstrapPreparesTheWorkspaceOnce()
    {
        using var api = new ApiSession();
        var user = await api.SignInAsync();
        // The first bootstrap after sign-in must yield exactly one project, owned by the signed-in
        // user and also returned as the current project.
        var (status, first) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.Equal(200, status);
        var project = first!["projects"]!.AsArray().Single()!;
        Assert.Equal(user["id"]!.GetValue<string>(), project["ownerId"]!.GetValue<string>());
        Assert.Equal(project["id"]!.GetValue<string>(), first["currentProject"]!["id"]!.GetValue<string>());
        Assert.Equal(2, first["boardProfiles"]!.AsArray().Count);
        Assert.Contains(first["hardwareTemplates"]!.AsArray(), item => item!["type"]!.GetValue<string>() == "led");
        // The key comes back as an empty string while apiKeyConfigured is true, so the response
        // reports that a key is set without returning its value.
        Assert.Equal("", first["modelConfig"]!["apiKey"]!.GetValue<string>());
        Assert.True(first["modelConfig"]!["apiKeyConfigured"]!.GetValue<bool>());
        Assert.Equal("arduino:avr", first["status"]!["requiredCores"]![0]!.GetValue<string>());
        // The server writes an arduino-cli config under the runtime folder whose user directory is
        // a sketchbook beside it, indented two spaces as a nested YAML key.
        var config = File.ReadAllText(Path.Combine(api.Runtime, "arduino-data", "arduino-cli.yaml"));
        Assert.Contains("  user: " + Path.Combine(api.Runtime, "arduino-data", "sketchbook"), config);

        // A second bootstrap must not add another starter project.
        var (_, second) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.Single(second!["projects"]!.AsArray());
    }

    [Fact]
    public async Task ProjectsAreCreatedEditedImportedAndDeleted()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        // Surrounding whitespace is trimmed from the name before it is stored.
        var (status, created) = await api.SendAsync("POST", "/api/projects", new JsonObject { ["name"] = "  红绿灯  " });
        Assert.Equal(201, status);
        Assert.Equal("红绿灯", created!["project"]!["name"]!.GetValue<string>());
        // With no name, the server supplies a numbered default; this second project is expected to
        // get the number 2.
        var (_, numbered) = await api.SendAsync("POST", "/api/projects", new JsonObject());
        Assert.Equal("Arduino AI 项目 2", numbered!["project"]!["name"]!.GetValue<string>());

        // The source carries its own id, a board FQBN that does not match its profile, and a
        // compiled sketch; the server must assign a new id and take the FQBN from boardProfileId
        // rather than the supplied value.
        var source = new JsonObject
        {
            ["id"] = "theirs",
            ["name"] = "导入",
            ["boardProfileId"] = "arduino-nano-atmega328p-old",
            ["boardFqbn"] = "forged:fqbn",
            ["hardware"] = Hardware(("led", "LED", "D2")),
            ["generatedSketch"] = new JsonObject { ["code"] = "void setup(){}", ["compileStatus"] = "success", ["hex"] = ":00000001FF", ["version"] = 3 },
        };
        var (importStatus, imported) = await api.SendAsync("POST", "/api/projects:import", new JsonObject { ["project"] = source });
        Assert.Equal(201, importStatus);
        var project = imported!["project"]!;
        var id = project["id"]!.GetValue<string>();
        Assert.NotEqual("theirs", id);
        Assert.Equal("arduino:avr:nano:cpu=atmega328old", project["boardFqbn"]!.GetValue<string>());

        // The edit is applied even though the hardware is invalid: the response carries the
        // updated project plus validationErrors, and the sketch's compile status is reset to idle
        // with its hex removed.
        var (_, patched) = await api.SendAsync("PATCH", "/api/projects/" + id, new JsonObject
        {
            ["name"] = "新名字",
            ["currentPrompt"] = "让灯闪烁",
            ["hardware"] = Hardware(("led", "LED", "D2"), ("passive-buzzer", "蜂鸣器", "D2"), ("led", "LED2", "D20")),
        });
        Assert.Equal("新名字", patched!["project"]!["name"]!.GetValue<string>());
        Assert.Equal("让灯闪烁", patched["project"]!["currentPrompt"]!.GetValue<string>());
        Assert.Equal("idle", patched["project"]!["generatedSketch"]!["compileStatus"]!.GetValue<string>());
        Assert.Null(patched["project"]!["generatedSketch"]!["hex"]);
        // Two errors are expected, in this order: the buzzer sharing D2 with the first LED, and
        // LED2 on D20, which is not an allowed pin.
        Assert.Equal(new[] { "蜂鸣器 与 LED 共用了 D2 引脚。", "LED2 使用了不可选引脚 D20。" },
            patched["validationErrors"]!.AsArray().Select(item => item!.GetValue<string>()));

        // Deletion is soft: the project leaves bootstrap but stays in data.json with status
        // deleted.
        Assert.Equal(204, (await api.SendAsync("DELETE", "/api/projects/" + id)).Status);
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.DoesNotContain(bootstrap!["projects"]!.AsArray(), item => item!["id"]!.GetValue<string>() == id);
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(api.Runtime, "data", "data.json")))!["projects"]!.AsArray();
        Assert.Equal("deleted", stored.Single(item => item!["id"]!.GetValue<string>() == id)!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task RequestsHandledAtOnceAreAllServedAndSaved()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        // Twenty creations run alongside ten sign-ins on the same session; each creation must get
        // 201, and all twenty must reach data.json, so no concurrent save may overwrite another.
        var creations = Task.WhenAll(Enumerable.Range(1, 20).Select(index => api.SendAsync("POST", "/api/projects", new JsonObject { ["name"] = $"项目 {index}" })));
        await Task.WhenAll(creations, Task.WhenAll(Enumerable.Range(1, 10).Select(_ => api.SignInAsync())));
        Assert.All(await creations, result => Assert.True(result.Status == 201, result.Json?.ToJsonString()));
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(api.Runtime, "data", "data.json")))!["projects"]!.AsArray();
        Assert.Equal(20, stored.Count);
    }

    [Fact]
    public async Task ImportRefusesMissingProjectAndBadHardware()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        // A body without a project is refused with 400.
        Assert.Equal(400, (await api.SendAsync("POST", "/api/projects:import", new JsonObject())).Status);
        // Pin D99 gives one validation error and the import is refused; the following bootstrap
        // shows only the starter project, so nothing was stored.
        var (status, json) = await api.SendAsync("POST", "/api/projects:import", new JsonObject
        {
            ["project"] = new JsonObject { ["hardware"] = Hardware(("led", "LED", "D99")) },
        });
        Assert.Equal(400, status);
        Assert.Single(json!["validationErrors"]!.AsArray());
        Assert.Single((await api.SendAsync("GET", "/api/bootstrap")).Json!["projects"]!.AsArray());
    }

    [Fact]
    public async Task OtherUsersProjectsStayOutOfReach()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var (_, created) = await api.SendAsync("POST", "/api/projects", new JsonObject { ["name"] = "小明的" });
        var path = "/api/projects/" + created!["project"]!["id"]!.GetValue<string>();
        // Logging out drops the session cookie, so the next sign-in is a different user on the
        // same client.
        await api.SendAsync("POST", "/api/auth/logout");

        await api.SignInAsync("student03", "pass5678");
        // Another user's project answers 404 for edit, generate and compile, the same as a project
        // that does not exist.
        Assert.Equal(404, (await api.SendAsync("PATCH", path, new JsonObject { ["name"] = "改掉" })).Status);
        Assert.Equal(404, (await api.SendAsync("POST", path + "/generate")).Status);
        Assert.Equal(404, (await api.SendAsync("POST", path + "/compile")).Status);
        // The status is not checked here; what matters is that the project survives, as the
        // owner's final bootstrap shows.
        await api.SendAsync("DELETE", path);
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.DoesNotContain(bootstrap!["projects"]!.AsArray(), item => item!["name"]!.GetValue<string>() == "小明的");
        await api.SendAsync("POST", "/api/auth/logout");

        await api.SignInAsync();
        (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.Contains(bootstrap!["projects"]!.AsArray(), item => item!["name"]!.GetValue<string>() == "小明的");
    }

    [Fact]
    public async Task RestartKeepsAnEditedCatalogAndSignInResetsTheRole()
    {
        // The first session only signs in and is then disposed, leaving catalog and data files in
        // the runtime folder to be edited while no server is running.
        string runtime;
        using (var api = new ApiSession())
        {
            runtime = api.Runtime;
            await api.SignInAsync();
        }
        var boardsFile = Path.Combine(runtime, "catalog", "boards.json");
        File.WriteAllText(boardsFile, File.ReadAllText(boardsFile).Replace("\"Arduino Uno\"", "\"教室 Uno\""));
        var dataFile = Path.Combine(runtime, "data", "data.json");
        // Stored roles are rewritten to admin; signing in after the restart must set the role back
        // to student.
        File.WriteAllText(dataFile, File.ReadAllText(dataFile).Replace("\"student\"", "\"admin\""));

        using var restarted = new ApiSession(runtime);
        Assert.Equal("student", (await restarted.SignInAsync())["role"]!.GetValue<string>());
        var (_, bootstrap) = await restarted.SendAsync("GET", "/api/bootstrap");
        // The edited board label must be loaded and kept in boards.json, not replaced by a
        // built-in catalog.
        Assert.Equal("教室 Uno", bootstrap!["boardProfiles"]![0]!["label"]!.GetValue<string>());
        Assert.Contains("教室 Uno", File.ReadAllText(boardsFile));

        // A truncated data.json must make startup throw InvalidOperationException and leave the
        // file exactly as it was.
        var halfWritten = File.ReadAllText(dataFile).Substring(0, 200);
        File.WriteAllText(dataFile, halfWritten);
        Assert.Throws<InvalidOperationException>(() => new ApiSession(runtime));
        Assert.Equal(halfWritten, File.ReadAllText(dataFile));
    }
}
