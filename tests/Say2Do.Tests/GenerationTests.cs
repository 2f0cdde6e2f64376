using System.Text.Json.Nodes;
using MelraBex.WebView2;
using Xunit;

namespace Say2Do.Tests;

public class GenerationTests
{
    private static async Task<string> StarterProjectPathAsync(ApiSession api)
    {
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        var path = "/api/projects/" + bootstrap!["currentProject"]!["id"]!.GetValue<string>();
        await api.SendAsync("PATCH", path, new JsonObject { ["hardware"] = ProjectTests.Hardware(("led", "LED", "D2"), ("passive-buzzer", "蜂鸣器", "D8")) });
        return path;
    }

    private static async Task<JsonNode> RunJobAsync(ApiSession api, string path, JsonObject request)
    {
        var (status, started) = await api.SendAsync("POST", path + "/generate", request);
        Assert.Equal(202, status);
        var jobPath = "/api/generation-jobs/" + started!["jobId"]!.GetValue<string>();
        while (true)
        {
            var (_, job) = await api.SendAsync("GET", jobPath);
            if (job!["done"]!.GetValue<bool>())
            {
                Assert.Equal(404, (await api.SendAsync("GET", jobPath)).Status);
                return job;
            }
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task GenerateAndRefineWriteTheModelsSketch()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var path = await StarterProjectPathAsync(api);

        var job = await RunJobAsync(api, path, new JsonObject { ["prompt"] = "LED 和蜂鸣器一起闪烁" });
        Assert.True(job["ok"]!.GetValue<bool>(), job["message"]!.GetValue<string>());
        Assert.Contains("已开始生成代码。", job["logs"]!.AsArray().Select(line => line!.GetValue<string>()));
        var code = job["project"]!["generatedSketch"]!["code"]!.GetValue<string>();
        Assert.Contains("pinMode(2, OUTPUT);", code);
        Assert.Contains("pinMode(8, OUTPUT);", code);
        Assert.Equal(1, job["project"]!["generatedSketch"]!["version"]!.GetValue<int>());
        Assert.Equal("fresh_generate", job["project"]!["promptHistory"]![0]!["action"]!.GetValue<string>());

        job = await RunJobAsync(api, path, new JsonObject { ["mode"] = "refine", ["prompt"] = "再加快一点", ["refinementPrompt"] = "间隔改短" });
        code = job["project"]!["generatedSketch"]!["code"]!.GetValue<string>();
        // The first prompt reaches the model only inside the current code.
        Assert.Contains("// 需求：LED 和蜂鸣器一起闪烁", code);
        Assert.Contains("// 修改要求：间隔改短", code);
        Assert.Equal(2, job["project"]!["generatedSketch"]!["version"]!.GetValue<int>());
        var history = job["project"]!["promptHistory"]!.AsArray();
        Assert.Equal(new[] { "refine_generate", "fresh_generate" }, history.Select(item => item!["action"]!.GetValue<string>()));
    }

    [Fact]
    public async Task JobsAreCancelledAndHiddenFromOtherUsers()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var path = await StarterProjectPathAsync(api);
        var (_, started) = await api.SendAsync("POST", path + "/generate", new JsonObject { ["prompt"] = "闪烁" });
        var jobPath = "/api/generation-jobs/" + started!["jobId"]!.GetValue<string>();

        await api.SendAsync("POST", "/api/auth/logout");
        await api.SignInAsync("student03", "pass5678");
        Assert.Equal(404, (await api.SendAsync("GET", jobPath)).Status);
        await api.SendAsync("POST", "/api/auth/logout");
        await api.SignInAsync();

        Assert.Equal(200, (await api.SendAsync("DELETE", jobPath)).Status);
        JsonNode? job;
        do (_, job) = await api.SendAsync("GET", jobPath);
        while (!job!["done"]!.GetValue<bool>());
        Assert.False(job["ok"]!.GetValue<bool>());
        Assert.Equal("已取消生成。", job["message"]!.GetValue<string>());
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.Equal(0, bootstrap!["currentProject"]!["generatedSketch"]!["version"]!.GetValue<int>());
    }

    [Fact]
    public async Task InvalidHardwareIsRefusedBeforeAnyJob()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var path = await StarterProjectPathAsync(api);
        await api.SendAsync("PATCH", path, new JsonObject { ["hardware"] = ProjectTests.Hardware(("led", "LED", "D2"), ("led", "LED2", "D2")) });
        var (status, json) = await api.SendAsync("POST", path + "/generate", new JsonObject { ["prompt"] = "闪烁" });
        Assert.Equal(400, status);
        Assert.Null(json!["jobId"]);
        Assert.Single(json["validationErrors"]!.AsArray());
    }

    [Fact]
    public async Task ModelErrorEndsTheJobWithItsMessage()
    {
        TestHost.EnsurePlatform();
        var sharedPlatform = Environment.GetEnvironmentVariable("AI_PROGRAMMING_AUTH_SERVER_URL");
        var port = MainForm.FindFreePort().ToString();
        var platform = TestHost.StartStub("platform_server.py", port);
        Environment.SetEnvironmentVariable("AI_PROGRAMMING_AUTH_SERVER_URL", "http://127.0.0.1:" + port);
        try
        {
            using var api = new ApiSession();
            await api.SignInAsync();
            var path = await StarterProjectPathAsync(api);
            // A restarted platform hands out a new key, so the one kept from sign-in is refused.
            platform.Kill();
            platform.WaitForExit();
            platform = TestHost.StartStub("platform_server.py", port);

            var job = await RunJobAsync(api, path, new JsonObject { ["prompt"] = "闪烁" });
            Assert.False(job["ok"]!.GetValue<bool>());
            Assert.Equal(502, job["statusCode"]!.GetValue<int>());
            Assert.Equal("Incorrect API key provided.", job["message"]!.GetValue<string>());
        }
        finally
        {
            platform.Kill();
            Environment.SetEnvironmentVariable("AI_PROGRAMMING_AUTH_SERVER_URL", sharedPlatform);
        }
    }
}
