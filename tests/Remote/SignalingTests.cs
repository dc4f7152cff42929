/*
 * The envelope check of the signalling channel and the refusals of the engineer's raw input.
 */
using System.Text.Json;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Signaling;

namespace CalsaZa.Tests.Remote;

/// <summary>
/// Checks RemoteEnvelope from the client's side, passing 2 as the sequence a message has to exceed.
/// Also checks InputEventParser one JSON message at a time. Every refusal is seen only as a false
/// return.
/// </summary>
public class SignalingTests
{
    private static readonly Guid Session = Guid.NewGuid();

    /// <summary>
    /// The client may send offer and bye, the engineer answer and candidate. Input is not a
    /// signalling type the client may send.
    /// </summary>
    [Theory]
    [InlineData(RemoteRole.Client, "offer", true)]
    [InlineData(RemoteRole.Client, "answer", false)]
    [InlineData(RemoteRole.Engineer, "answer", true)]
    [InlineData(RemoteRole.Engineer, "offer", false)]
    [InlineData(RemoteRole.Engineer, "candidate", true)]
    [InlineData(RemoteRole.Client, "bye", true)]
    [InlineData(RemoteRole.Client, "input", false)]
    public void IsAllowed_lets_each_side_send_only_its_own_types(RemoteRole role, string type, bool allowed)
    {
        Assert.Equal(allowed, RemoteEnvelope.IsAllowed(role, type));
    }

    [Fact]
    public void An_envelope_made_by_the_engineer_reads_on_the_client()
    {
        var data = RemoteEnvelope.Create(Session, 3, "answer", RemoteRole.Engineer, new { sdp = "v=0" });

        // Sequence 3 is above the 2 the client passes, so the engineer's answer is read with its
        // body intact.
        Assert.True(RemoteEnvelope.TryRead(data, Session, RemoteRole.Client, 2, out var signal));
        Assert.Equal((3L, "answer", "v=0"), (signal.Seq, signal.Type, signal.Body.GetProperty("sdp").GetString()));
    }

    /// <summary>
    /// The cases, in order: another session, the client's own side, an offer from the engineer, a
    /// sequence equal to 2, and a string body.
    /// </summary>
    [Theory]
    [InlineData("other session", 5, "engineer", "answer", "{}")]
    [InlineData(null, 5, "client", "offer", "{}")]
    [InlineData(null, 5, "engineer", "offer", "{}")]
    [InlineData(null, 2, "engineer", "answer", "{}")]
    [InlineData(null, 5, "engineer", "answer", "\"text\"")]
    public void TryRead_refuses_what_is_not_the_other_sides_newer_message(
        string? session, long seq, string from, string type, string body)
    {
        // With $$ only double braces interpolate, so single braces stay JSON. Any non-null session
        // argument just puts a fresh id in.
        var data = JsonDocument.Parse(
            $$"""{"session_id":"{{(session is null ? Session : Guid.NewGuid())}}","seq":{{seq}},"from":"{{from}}","type":"{{type}}","body":{{body}}}""")
            .RootElement;

        Assert.False(RemoteEnvelope.TryRead(data, Session, RemoteRole.Client, 2, out _));
    }

    /// <summary>
    /// Coordinates 0 and 1 are both accepted, as is a negative wheel delta.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"move","x":0.25,"y":1}""", InputKind.Move)]
    [InlineData("""{"type":"down","x":0,"y":0.5,"button":"right"}""", InputKind.ButtonDown)]
    [InlineData("""{"type":"wheel","x":0.5,"y":0.5,"dx":0,"dy":-120}""", InputKind.Wheel)]
    [InlineData("""{"type":"keyup","key":65}""", InputKind.KeyUp)]
    public void TryParse_reads_pointer_and_key_messages(string json, InputKind kind)
    {
        Assert.True(InputEventParser.TryParse(JsonDocument.Parse(json).RootElement, out var input));
        Assert.Equal(kind, input.Kind);
    }

    /// <summary>
    /// Refused: a non-object, no type, an unknown type, a coordinate outside 0 to 1, a coordinate
    /// given as text, a missing coordinate, an unknown button, a press without a button, a wheel
    /// delta of 5000, key codes 0 and 255, and a fractional key.
    /// </summary>
    [Theory]
    [InlineData("""[]""")]
    [InlineData("""{"x":0,"y":0}""")]
    [InlineData("""{"type":"drag","x":0,"y":0}""")]
    [InlineData("""{"type":"move","x":1.01,"y":0}""")]
    [InlineData("""{"type":"move","x":-0.1,"y":0}""")]
    [InlineData("""{"type":"move","x":"0.5","y":0}""")]
    [InlineData("""{"type":"move","x":0.5}""")]
    [InlineData("""{"type":"up","x":0.5,"y":0.5,"button":"back"}""")]
    [InlineData("""{"type":"down","x":0.5,"y":0.5}""")]
    [InlineData("""{"type":"wheel","x":0,"y":0,"dx":0,"dy":5000}""")]
    [InlineData("""{"type":"keydown","key":0}""")]
    [InlineData("""{"type":"keydown","key":255}""")]
    [InlineData("""{"type":"keyup","key":1.5}""")]
    public void TryParse_refuses_malformed_or_out_of_range_input(string json)
    {
        Assert.False(InputEventParser.TryParse(JsonDocument.Parse(json).RootElement, out _));
    }
}
