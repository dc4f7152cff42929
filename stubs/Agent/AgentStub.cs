/*
 * Stand-in for the on-host remote-management agent, which cannot be had and is not rebuilt here.
 * It opens the agent's desktop-app pipe and answers DaipcClient's calls from its own small state:
 * whether it is connected, its server URL, the sessions it was told to hold, and the help
 * requests it took (recorded and printed). Packets are a 4-byte little-endian length, counting
 * the header, and a JSON object whose "cmd" the answer repeats.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalsaZa.Stubs.Agent;

/// <summary>
/// Serves the agent pipe from in-memory state.
/// </summary>
public sealed class AgentStub(string pipeName, string? serverUrl, bool connected = true)
{
    /// <summary>The sessions the agent reports, by id.</summary>
    public ConcurrentDictionary<string, string> Sessions { get; } = new();

    /// <summary>The help requests taken, in order.</summary>
    public ConcurrentQueue<string> HelpRequests { get; } = new();

    /// <summary>The app ids that registered.</summary>
    public ConcurrentQueue<string> Registered { get; } = new();

    /// <summary>
    /// Accepts clients until cancelled, each on its own pipe instance.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var clients = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }
                clients.Add(ServeAsync(pipe, ct));
            }
        }
        catch (OperationCanceledException) { }
        await Task.WhenAll(clients);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        var header = new byte[4];
        try
        {
            while (true)
            {
                await pipe.ReadExactlyAsync(header, ct);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 4];
                await pipe.ReadExactlyAsync(body, ct);
                var answer = Answer(JsonNode.Parse(body)!);
                var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
                var packet = new byte[bytes.Length + 4];
                BinaryPrimitives.WriteInt32LittleEndian(packet, packet.Length);
                bytes.CopyTo(packet, 4);
                await pipe.WriteAsync(packet, ct);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException) { }
    }

    private JsonObject Answer(JsonNode request)
    {
        var cmd = (string?)request["cmd"];
        var answer = new JsonObject { ["cmd"] = cmd };
        switch (cmd)
        {
            case "register":
                Registered.Enqueue((string?)request["value"] ?? "");
                answer["connected"] = connected;
                break;
            case "query" when (string?)request["value"] == "serverurl":
                answer["value"] = serverUrl;
                break;
            case "sessions":
                answer["sessions"] = new JsonArray(Sessions
                    .Select(s => (JsonNode)new JsonObject { ["id"] = s.Key, ["user"] = s.Value }).ToArray());
                break;
            case "requesthelp":
                var details = (string?)request["value"] ?? "";
                HelpRequests.Enqueue(details);
                Console.WriteLine($"help requested: {details}");
                break;
            default:
                answer["error"] = "unknown command";
                break;
        }
        return answer;
    }
}
