using System.Text.Json.Nodes;
using Xunit;

namespace Say2Do.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignInReadsTheUserAndSignOutEndsTheSession()
    {
        using var api = new ApiSession();
        Assert.Equal(401, (await api.SendAsync("GET", "/api/auth/me")).Status);

        var user = await api.SignInAsync();
        Assert.Equal("student01", user["accountCode"]!.GetValue<string>());
        var (status, me) = await api.SendAsync("GET", "/api/auth/me");
        Assert.Equal(200, status);
        Assert.Equal("张小明", me!["user"]!["name"]!.GetValue<string>());
        Assert.False(me["permissions"]!["canManageUsers"]!.GetValue<bool>());

        Assert.Equal(204, (await api.SendAsync("POST", "/api/auth/logout")).Status);
        Assert.Equal(401, (await api.SendAsync("GET", "/api/auth/me")).Status);
    }

    [Fact]
    public async Task SignInRefusalsCarryTheirReason()
    {
        using var api = new ApiSession();
        var (status, json) = await api.SendAsync("POST", "/api/auth/login", new JsonObject { ["loginId"] = "student01", ["password"] = "wrong" });
        Assert.Equal(401, status);
        Assert.Equal("账号或密码错误。", json!["message"]!.GetValue<string>());
        (status, json) = await api.SendAsync("POST", "/api/auth/login", new JsonObject { ["loginId"] = "student01", ["password"] = " " });
        Assert.Equal(400, status);
        Assert.Equal("请输入账号和密码。", json!["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task TemporaryPasswordIsChangedThroughTheSignInService()
    {
        using var api = new ApiSession();
        Assert.True((await api.SignInAsync("student02", "temp5678"))["temporaryPassword"]!.GetValue<bool>());

        var (status, json) = await api.SendAsync("POST", "/api/auth/change-password", new JsonObject { ["currentPassword"] = "temp5678", ["newPassword"] = "12345" });
        Assert.Equal(400, status);
        Assert.Equal("新密码至少 6 位。", json!["message"]!.GetValue<string>());
        (status, json) = await api.SendAsync("POST", "/api/auth/change-password", new JsonObject { ["currentPassword"] = "nope", ["newPassword"] = "newpass99" });
        Assert.Equal(400, status);
        Assert.Equal("当前密码不正确。", json!["message"]!.GetValue<string>());
        (status, json) = await api.SendAsync("POST", "/api/auth/change-password", new JsonObject { ["currentPassword"] = "temp5678", ["newPassword"] = "newpass99" });
        Assert.Equal(200, status);
        Assert.False(json!["user"]!["temporaryPassword"]!.GetValue<bool>());

        await api.SendAsync("POST", "/api/auth/logout");
        Assert.False((await api.SignInAsync("student02", "newpass99"))["temporaryPassword"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData("GET", "/api/model-config", 403)]
    [InlineData("POST", "/api/admin/users", 403)]
    [InlineData("GET", "/api/nothing-here", 404)]
    public async Task ClientRefusesWhatOnlyThePlatformOffers(string method, string path, int expected)
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        Assert.Equal(expected, (await api.SendAsync(method, path)).Status);
    }
}
