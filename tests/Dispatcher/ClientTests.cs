/*
 * The Dispatcher client's own rules without the service: the outbox keeps order and survives a
 * restart, and DeviceApiClient turns a problem answer or no answer into the exceptions the App
 * catches.
 */
using System.Net;
using System.Text;
using CalsaZa.Dispatcher;

namespace CalsaZa.Tests.Dispatcher;

public class ClientTests
{
    [Fact]
    public void Outbox_replays_in_order_across_instances_and_forgets_what_is_done()
    {
        // A fresh file name per run keeps this outbox apart from any other test, and the finally
        // block removes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"calsaza-outbox-{Guid.NewGuid():N}.json");
        try
        {
            var conversation = Guid.NewGuid();
            var outbox = new MessageOutbox(path);
            var first = outbox.Enqueue(conversation, "первое");
            var second = outbox.Enqueue(conversation, "второе", ["ticket-1"]);
            var third = outbox.Enqueue(conversation, "третье");
            outbox.Enqueue(Guid.NewGuid(), "другое обращение");
            // MarkAttempted raises the message's attempt count, and the assertion below expects
            // exactly 1 after one call; Discard takes the third message out of the queue
            // altogether.
            outbox.MarkAttempted(second.ClientMessageId);
            outbox.Discard(third.ClientMessageId);

            // A second instance on the same path must read what the first wrote, which is what a
            // restart looks like. PendingFor returns only this conversation's messages, in the
            // order they were enqueued.
            var pending = new MessageOutbox(path).PendingFor(conversation);

            Assert.Equal([first.ClientMessageId, second.ClientMessageId], pending.Select(m => m.ClientMessageId));
            Assert.Equal(1, pending[1].Attempts);
            Assert.Equal(["ticket-1"], pending[1].Attachments!);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Problem_answer_becomes_DispatcherException_and_no_answer_becomes_unavailable()
    {
        // This handler answers every request with a 409 and a problem+json body, so no server at
        // the base address is ever contacted.
        var problem = new DeviceApiClient(new HttpClient(new Answer(_ => new HttpResponseMessage(HttpStatusCode.Conflict)
        {
            Content = new StringContent("""{"type":"about:blank","title":"Код уже использован","status":409,"detail":"code used"}""",
                Encoding.UTF8, "application/problem+json"),
        })) { BaseAddress = new Uri("http://127.0.0.1:9/") });
        // Throwing HttpRequestException is what HttpClient does when no connection can be made at
        // all.
        var silent = new DeviceApiClient(new HttpClient(new Answer(_ => throw new HttpRequestException("refused")))
        { BaseAddress = new Uri("http://127.0.0.1:9/") });

        var error = await Assert.ThrowsAsync<DispatcherException>(() =>
            problem.ActivateAsync("A-1", "PC", "Windows", "1.0", null, CancellationToken.None));
        // The problem body's title becomes the exception message, and its detail becomes Detail.
        Assert.Equal((409, "Код уже использован", "code used"), (error.StatusCode, error.Message, error.Detail));
        // The assertion expects a 409 on activation to read as an already used code.
        Assert.True(error.IsAlreadyActivated);
        await Assert.ThrowsAsync<DispatcherUnavailableException>(() =>
            silent.ActivateAsync("A-1", "PC", "Windows", "1.0", null, CancellationToken.None));
    }

    /// <summary>
    /// Each request is answered at once, without network access, with whatever response the
    /// delegate builds from it.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
