// Stand-in for the DalbeVik API, the licence-keyed LLM proxy. Its licence route refuses every key,
// as a licence server's stand-in must; its generation route stands in for the LLM, answering from
// the request's own messages in the bullet form the prompt asks for.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalbeVik.ServiceStubs;

public static class DalbeVikApiStub
{
    public static async Task ValidateLicenseAsync(HttpListenerContext context)
    {
        await WriteJsonAsync(context.Response, new JsonObject { ["valid"] = false, ["creditsRemaining"] = 0 });
    }

    public static async Task GenerateFrameworkAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(await reader.ReadToEndAsync())!;
        if (string.IsNullOrWhiteSpace(body["licenseKey"]?.GetValue<string>()))
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            await WriteJsonAsync(context.Response, new JsonObject { ["error"] = "license key required" });
            return;
        }

        var userMessage = body["messages"]!.AsArray()
            .LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? string.Empty;

        var response = context.Response;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        await using (var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
        {
            foreach (var token in Regex.Split(BuildAnswer(userMessage), @"(?<=\s)"))
            {
                if (token.Length == 0)
                {
                    continue;
                }

                var chunk = new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = token } })
                };
                await writer.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
                await writer.FlushAsync();
            }

            await writer.WriteAsync("data: [DONE]\n\n");
        }

        response.Close();
    }

    /// <summary>
    /// A bullet for the question and one for each line of resume evidence that was sent.
    /// </summary>
    private static string BuildAnswer(string userMessage)
    {
        var answer = new StringBuilder();
        answer.Append("- **Question:** ").Append(Section(userMessage, "Interview question:").Trim()).Append('\n');
        foreach (var line in Section(userMessage, "Relevant resume evidence:").Split('\n'))
        {
            var evidence = line.Trim().TrimStart('-').Trim();
            if (evidence.Length > 0 && !evidence.StartsWith('['))
            {
                answer.Append("- **Evidence:** ").Append(evidence).Append('\n');
            }
        }

        return answer.ToString();
    }

    private static string Section(string text, string heading)
    {
        var start = text.IndexOf(heading + "\n", StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        start += heading.Length + 1;
        var end = text.IndexOf("\n\n", start, StringComparison.Ordinal);
        return end < 0 ? text[start..] : text[start..end];
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, JsonNode json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}
