/*
 * Runs LlmService against the DalbeVik routes of the local service that the StandIn class fixture
 * starts, shared by both tests. The licence check comes back refused with no credits. A streamed
 * answer arrives in several tokens that echo the question and the evidence sent. A blank key ends
 * in a ProxyRequestException carrying 401.
 */
using System.Net;
using DalbeVik.Windows.Services.Brain;

namespace DalbeVik.Windows.Tests;

public sealed class AskTests : IClassFixture<StandIn>
{
    private readonly LlmService _service;

    public AskTests(StandIn standIn)
    {
        _service = new LlmService($"http://127.0.0.1:{standIn.Port}/api");
    }

    [Fact]
    public async Task Ask_LicenceIsRefusedAndTheAnswerStreamsFromTheQuestionSent()
    {
        var validation = await _service.ValidateLicenseAsync("OA-TEST-0000");
        Assert.False(validation.IsValid);
        Assert.Equal(0, validation.CreditsRemaining);

        var tokens = new List<string>();
        await foreach (var token in _service.GenerateFrameworkAsync(
                           "OA-TEST-0000", "How do you scale a database?", "Sharded Postgres at Acme"))
        {
            tokens.Add(token);
        }

        var answer = string.Concat(tokens);
        // More than one token shows that the answer streamed: DalbeVikApiStub sends one
        // server-sent event for each whitespace-ended piece of its bullet answer.
        Assert.True(tokens.Count > 1);
        Assert.Contains("- **Question:** How do you scale a database?", answer);
        Assert.Contains("Sharded Postgres at Acme", answer);
    }

    [Fact]
    public async Task Ask_WithoutAKeyEndsUnauthorized()
    {
        var error = await Assert.ThrowsAsync<ProxyRequestException>(async () =>
        {
            await foreach (var _ in _service.GenerateFrameworkAsync(string.Empty, "Why this role?"))
            {
            }
        });

        // DalbeVikApiStub answers a blank licenseKey with 401 before it writes any event.
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
