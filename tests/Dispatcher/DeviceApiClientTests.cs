/*
 * The two failure paths of DeviceApiClient that ClientTests leaves out: an error answer without a
 * problem+json body, and a request the client's own timeout ends. Also holds the fake HTTP handler
 * the token tests share.
 */
using System.Net;
using System.Text;
using CalsaZa.Dispatcher;

namespace CalsaZa.Tests.Dispatcher;

public class DeviceApiClientTests
{
    [Fact]
    public async Task An_error_answer_without_problem_json_is_named_by_its_status()
    {
        var api = FakeHandler.Client((_, _) => Task.FromResult(
            FakeHandler.Answer(HttpStatusCode.BadGateway, "<h1>Bad Gateway</h1>", "text/html")));

        var error = await Assert.ThrowsAsync<DispatcherException>(() => api.GetProfileAsync());

        Assert.Equal((502, "Bad Gateway", null), (error.StatusCode, error.Message, error.Detail));
    }

    [Fact]
    public async Task A_request_the_client_timeout_ends_becomes_DispatcherUnavailableException()
    {
        var api = FakeHandler.Client(async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return null!;
        }, TimeSpan.FromMilliseconds(100));

        await Assert.ThrowsAsync<DispatcherUnavailableException>(() => api.GetConversationsAsync());
    }
}

/// <summary>Answers every request through a delegate and keeps the request bodies.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    : HttpMessageHandler
{
    public List<string> Bodies { get; } = [];

    public static HttpResponseMessage Answer(HttpStatusCode status, string body, string type = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, type) };

    public static DeviceApiClient Client(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer,
        TimeSpan? timeout = null) =>
        new(new HttpClient(new FakeHandler(answer))
        {
            BaseAddress = new Uri("http://dispatcher.test"),
            Timeout = timeout ?? TimeSpan.FromSeconds(5),
        });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.Content is not null)
            Bodies.Add(await request.Content.ReadAsStringAsync(ct));
        return await answer(request, ct);
    }
}
