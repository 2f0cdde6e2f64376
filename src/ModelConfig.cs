/*
 * Holds model-provider connection settings as an immutable record, supplies defaults, and builds a
 * JSON view that reports whether an API key is set without including the key.
 */
using System;
using System.Text.Json.Nodes;

namespace MelraBex.WebView2;

internal sealed record ModelConfig(
    string ApiKey,
    string BaseUrl,
    string SelectedModel,
    string ProviderLabel,
    string UpdatedAt)
{
    public static ModelConfig Default()
    {
        // The key starts empty, so apiKeyConfigured reads false until a key is supplied.
        return new ModelConfig(
            string.Empty,
            "https://coding.dashscope.aliyuncs.com/v1",
            "qwen3.6-plus",
            "Say2Do",
            DateTimeOffset.UtcNow.ToString("O"));
    }

    public JsonObject ToPublicJson()
    {
        // apiKey is always blank here, and availableModels holds only the selected model.
        return new JsonObject
        {
            ["apiKey"] = "",
            ["apiKeyConfigured"] = !string.IsNullOrWhiteSpace(ApiKey),
            ["baseUrl"] = BaseUrl,
            ["selectedModel"] = SelectedModel,
            ["availableModels"] = new JsonArray(SelectedModel),
            ["providerLabel"] = ProviderLabel,
            ["updatedAt"] = UpdatedAt
        };
    }
}
