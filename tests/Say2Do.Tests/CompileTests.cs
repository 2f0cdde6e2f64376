using System.Text.Json.Nodes;
using Xunit;

namespace Say2Do.Tests;

public class CompileTests
{
    [Fact]
    public async Task StarterSketchCompilesForUnoAndNano()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        Assert.True(bootstrap!["status"]!["ready"]!.GetValue<bool>(), bootstrap["status"]!["message"]!.GetValue<string>());
        Assert.Empty(bootstrap["status"]!["missingCores"]!.AsArray());
        var path = "/api/projects/" + bootstrap["currentProject"]!["id"]!.GetValue<string>();

        foreach (var board in new[] { "arduino-uno", "arduino-nano-atmega328p-old" })
        {
            await api.SendAsync("PATCH", path, new JsonObject { ["boardProfileId"] = board });
            var (status, result) = await api.SendAsync("POST", path + "/compile");
            Assert.Equal(200, status);
            Assert.True(result!["ok"]!.GetValue<bool>(), result["message"]!.GetValue<string>());
            var sketch = result["project"]!["generatedSketch"]!;
            Assert.Equal("success", sketch["compileStatus"]!.GetValue<string>());
            Assert.StartsWith(":10000000", sketch["hex"]!.GetValue<string>());
            Assert.Equal(result["hex"]!.GetValue<string>(), sketch["hex"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task CompileFailuresCarryTheToolsMessage()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var (_, imported) = await api.SendAsync("POST", "/api/projects:import", new JsonObject
        {
            ["project"] = new JsonObject
            {
                ["generatedSketch"] = new JsonObject { ["code"] = "void setup() { undefinedCall(); }\nvoid loop() {}\n", ["hex"] = ":00000001FF" },
            },
        });
        var path = "/api/projects/" + imported!["project"]!["id"]!.GetValue<string>();
        var (_, broken) = await api.SendAsync("POST", path + "/compile");
        Assert.False(broken!["ok"]!.GetValue<bool>());
        Assert.Contains("'undefinedCall' was not declared", broken["message"]!.GetValue<string>().Replace('‘', '\'').Replace('’', '\''));
        Assert.Equal("error", broken["project"]!["generatedSketch"]!["compileStatus"]!.GetValue<string>());
        Assert.Equal(":00000001FF", broken["project"]!["generatedSketch"]!["hex"]!.GetValue<string>());

        var ledStrip = new JsonArray(new JsonObject { ["type"] = "ws2812b", ["label"] = "灯带", ["pins"] = new JsonObject { ["data"] = "D6" } });
        await api.SendAsync("PATCH", path, new JsonObject { ["hardware"] = ledStrip });
        var (_, missingLibrary) = await api.SendAsync("POST", path + "/compile");
        Assert.False(missingLibrary!["ok"]!.GetValue<bool>());
        Assert.Contains("Adafruit NeoPixel", missingLibrary["message"]!.GetValue<string>());
    }
}
