using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelraBex.WebView2;

internal sealed record RemoteUser(
    string Id,
    string Name,
    string Account,
    string? Status,
    bool MustChangePassword);

internal sealed record RemoteLoginPayload(
    RemoteUser User,
    ModelConfig? ModelConfig);

/// <summary>
/// Client of the platform's sign-in service. Any answer other than 2xx throws with the service's
/// own message, which the local API hands on to the UI.
/// </summary>
internal static class RemoteAuth
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<RemoteLoginPayload> LoginAsync(string baseUrl, string loginId, string password)
    {
        var body = await PostAsync(baseUrl + "/api/auth/login", new JsonObject
        {
            ["loginId"] = loginId,
            ["password"] = password,
        });
        var payload = JsonSerializer.Deserialize<RemoteLoginPayload>(body, JsonOptions.Read);
        return payload?.User is null ? throw new InvalidOperationException("登录服务返回的数据无效。") : payload;
    }

    public static async Task ChangePasswordAsync(string baseUrl, string account, string currentPassword, string newPassword)
    {
        await PostAsync(baseUrl + "/api/auth/change-password", new JsonObject
        {
            ["account"] = account,
            ["currentPassword"] = currentPassword,
            ["newPassword"] = newPassword,
        });
    }

    private static async Task<string> PostAsync(string url, JsonObject payload)
    {
        using var content = new StringContent(payload.ToJsonString(JsonOptions.Write), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(url, content);
        var body = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode) return body;
        string? message = null;
        try
        {
            message = JsonNode.Parse(body)?["message"]?.GetValue<string>();
        }
        catch (JsonException)
        {
        }
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"登录服务返回错误（{(int)response.StatusCode}）。" : message);
    }
}
