using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Brain;

public sealed class ProxyRequestException : Exception
{
    public ProxyRequestException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Client of the DalbeVik API, the licence-keyed proxy in front of the LLM. The key travels both
/// as the JSON "licenseKey" and as a Bearer token; answers stream back as server-sent events whose
/// data lines carry chat-completion chunks, ended by "data: [DONE]".
/// </summary>
public sealed class LlmService
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _apiBaseUrl;

    public LlmService(string apiBaseUrl)
    {
        _apiBaseUrl = AppConfigLoader.NormalizeDalbeVikApiBaseUrl(apiBaseUrl);
    }

    public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        AppTelemetry.Increment("license.validate.requested");
        using var request = BuildRequest("/api/license/validate", licenseKey, new Dictionary<string, object?>());
        using var response = await Http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "license.validate", cancellationToken);

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        var result = new LicenseValidationResult
        {
            IsValid = root.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True,
            CreditsRemaining = root.TryGetProperty("creditsRemaining", out var credits) && credits.TryGetInt32(out var count) ? count : 0
        };
        AppTelemetry.Increment(result.IsValid ? "license.validate.valid" : "license.validate.invalid");
        return result;
    }

    public async IAsyncEnumerable<string> GenerateFrameworkAsync(
        string licenseKey,
        string question,
        string resumeText = "",
        string jobDescriptionText = "",
        LlmOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        options ??= new LlmOptions();
        var systemPrompt = string.IsNullOrWhiteSpace(options.SystemPrompt)
            ? InterviewPromptBuilder.DefaultSystemPrompt
            : options.SystemPrompt;
        var messages = InterviewPromptBuilder.BuildMessages(question, resumeText, jobDescriptionText, systemPrompt, options.AnswerStyle);

        AppTelemetry.Increment("llm.generate.requested");
        using var request = BuildRequest("/api/generate-framework", licenseKey, new Dictionary<string, object?>
        {
            ["model"] = options.Model,
            ["temperature"] = options.Temperature,
            ["max_tokens"] = options.MaxTokens,
            ["stream"] = true,
            ["messages"] = messages
        });
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, "llm.generate", cancellationToken);

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            var data = line["data:".Length..].Trim();
            if (data == "[DONE]")
            {
                break;
            }

            var token = ReadDeltaContent(data);
            if (!string.IsNullOrEmpty(token))
            {
                yield return token;
            }
        }

        AppTelemetry.Increment("llm.generate.completed");
    }

    private HttpRequestMessage BuildRequest(string route, string licenseKey, Dictionary<string, object?> body)
    {
        body["licenseKey"] = licenseKey;
        var request = new HttpRequestMessage(HttpMethod.Post, _apiBaseUrl + route)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
        return request;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string counter, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        AppTelemetry.Increment($"{counter}.failed.{(int)response.StatusCode}");
        var detail = await response.Content.ReadAsStringAsync(cancellationToken);
        AppLogger.Warning("LlmService", "DalbeVik API answered {0}: {1}", (int)response.StatusCode, detail);
        throw new ProxyRequestException(
            response.StatusCode,
            $"DalbeVik API request failed ({(int)response.StatusCode} {response.ReasonPhrase}).");
    }

    private static string? ReadDeltaContent(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("choices", out var choices)
               && choices.GetArrayLength() > 0
               && choices[0].TryGetProperty("delta", out var delta)
               && delta.TryGetProperty("content", out var content)
            ? content.GetString()
            : null;
    }
}
