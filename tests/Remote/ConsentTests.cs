/*
 * The consent gate (busy, replay, cooldown, expiry) and the request check behind it (ids,
 * lengths, unprintable text, access kinds, reason cleaning).
 */
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Session;
using Microsoft.Extensions.Time.Testing;

namespace CalsaZa.Tests.Remote;

/// <summary>
/// Drives ConsentGate with a FakeTimeProvider, so cooldown and expiry are reached by moving the
/// clock instead of waiting. The gate is observed only through Offer outcomes, Decide results,
/// State and IsExpired. TryCreate is fed a RemoteSessionRequest from Source with one field changed
/// per case.
/// </summary>
public class ConsentTests
{
    /// <summary>
    /// Each call gets a fresh session id unless one is given, so two Request() calls are distinct
    /// requests to the gate.
    /// </summary>
    private static ConsentRequest Request(Guid? id = null) =>
        new(id ?? Guid.NewGuid(), Guid.NewGuid(), "Инженер", "A-1", "причина");

    [Fact]
    public void Gate_shows_one_request_and_refuses_others_while_busy()
    {
        var gate = new ConsentGate(new FakeTimeProvider());
        var first = Request();

        Assert.Equal(OfferOutcome.Shown, gate.Offer(first));
        Assert.Equal(OfferOutcome.IgnoredBusy, gate.Offer(Request()));
        // Decide hands back the very request that was pending. Once allowed, the gate is Active
        // and still counts as busy.
        Assert.Same(first, gate.Decide(first.SessionId, allow: true));
        Assert.Equal(ConsentState.Active, gate.State);
        Assert.Equal(OfferOutcome.IgnoredBusy, gate.Offer(Request()));

        // After End the gate takes offers again, but the session id it has already seen is refused
        // as a replay.
        gate.End();
        Assert.Equal(OfferOutcome.IgnoredReplay, gate.Offer(first));
    }

    /// <summary>
    /// A decline starts a quiet period. An offer 20 seconds later is refused and one 31 seconds
    /// later is shown, so the period ends between the two.
    /// </summary>
    [Theory]
    [InlineData(20, OfferOutcome.IgnoredCooldown)]
    [InlineData(31, OfferOutcome.Shown)]
    public void Gate_keeps_quiet_for_a_while_after_a_decline(int seconds, OfferOutcome expected)
    {
        var time = new FakeTimeProvider();
        var gate = new ConsentGate(time);
        var declined = Request();
        gate.Offer(declined);
        gate.Decide(declined.SessionId, allow: false);

        time.Advance(TimeSpan.FromSeconds(seconds));

        Assert.Equal(ConsentState.Idle, gate.State);
        Assert.Equal(expected, gate.Offer(Request()));
    }

    [Fact]
    public void Gate_takes_no_answer_for_an_expired_or_other_request()
    {
        var time = new FakeTimeProvider();
        var gate = new ConsentGate(time);
        var request = Request();
        gate.Offer(request);

        Assert.Null(gate.Decide(Guid.NewGuid(), allow: true));
        time.Advance(ConsentGate.PendingLifetime);

        Assert.True(gate.IsExpired);
        Assert.Null(gate.Decide(request.SessionId, allow: true));
        // The timeout does not clear an expired request: the gate stays Pending and keeps refusing
        // new offers as busy.
        Assert.Equal(ConsentState.Pending, gate.State);
        Assert.Equal(OfferOutcome.IgnoredBusy, gate.Offer(Request()));
    }

    /// <summary>
    /// The defaults carry padding, a doubled line break and extra spaces, so the accepted case
    /// exercises trimming too.
    /// </summary>
    private static RemoteSessionRequest Source(
        string name = " Иван Петров ", string number = " A-17 ", string reason = "нужно\n\n  посмотреть ",
        string[]? access = null, bool emptyId = false, bool noConversation = false) =>
        new(emptyId ? Guid.Empty : Guid.NewGuid(), name, number, reason, access ?? ["desktop", "input"],
            DateTimeOffset.UtcNow, noConversation ? null : Guid.NewGuid());

    [Fact]
    public void TryCreate_trims_and_cleans_the_reason()
    {
        Assert.True(ConsentRequest.TryCreate(Source(), out var request));
        Assert.Equal(("Иван Петров", "A-17", "нужно посмотреть"),
            (request.EngineerName, request.ConversationNumber, request.Reason));
    }

    /// <summary>
    /// A whitespace-only reason becomes null rather than empty. A zero-width space is replaced by a
    /// plain space.
    /// </summary>
    [Theory]
    [InlineData(" \n\t ", null)]
    [InlineData("a\u200Bb", "a b")]
    public void TryCreate_turns_unprintable_reason_text_into_spaces(string reason, string? expected)
    {
        Assert.True(ConsentRequest.TryCreate(Source(reason: reason), out var request));
        Assert.Equal(expected, request.Reason);
    }

    [Fact]
    public void TryCreate_cuts_a_long_reason_with_an_ellipsis()
    {
        // 250 characters come back as 201: 200 characters plus one ellipsis character.
        Assert.True(ConsentRequest.TryCreate(Source(reason: new string('я', 250)), out var request));
        Assert.Equal(201, request.Reason.Length);
        Assert.EndsWith("я…", request.Reason);
    }

    [Theory]
    [InlineData("emptyId")]
    [InlineData("noConversation")]
    [InlineData("blankName")]
    [InlineData("longName")]
    [InlineData("longNumber")]
    [InlineData("controlInName")]
    [InlineData("formatInNumber")]
    [InlineData("loneSurrogate")]
    [InlineData("unknownAccess")]
    public void TryCreate_refuses_malformed_requests(string fault)
    {
        // 121 characters of name and 33 of number are refused. The control, bidirectional-override
        // and lone-surrogate cases each plant one bad character. The fallback case adds an access
        // kind other than desktop and input.
        var source = fault switch
        {
            "emptyId" => Source(emptyId: true),
            "noConversation" => Source(noConversation: true),
            "blankName" => Source(name: "   "),
            "longName" => Source(name: new string('и', 121)),
            "longNumber" => Source(number: new string('1', 33)),
            "controlInName" => Source(name: "Иван\u0007"),
            "formatInNumber" => Source(number: "A\u202E17"),
            "loneSurrogate" => Source(name: "Иван\uD800"),
            _ => Source(access: ["desktop", "files"]),
        };

        Assert.False(ConsentRequest.TryCreate(source, out _));
    }
}
