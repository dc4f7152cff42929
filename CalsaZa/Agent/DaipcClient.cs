/*
 * Client of the agent's local pipe for desktop apps. Every packet is a 4-byte little-endian
 * length, counting the header itself, followed by one UTF-8 JSON object with a "cmd" member; each
 * request gets exactly one answer with the same cmd. The agent's pipes end in "-DAIPC"; on Windows
 * they are listed under \\.\pipe\, elsewhere .NET keeps them as sockets in the temporary folder.
 */
namespace CalsaZa.Agent;

using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Talks to the on-host agent over its desktop-app pipe.
/// </summary>
public sealed class DaipcClient : IAsyncDisposable
{
	/// <summary>The suffix of the agent's pipe names.</summary>
	public const string PipeSuffix = "-DAIPC";

	private const int MaxPacket = 1 << 20;
	private readonly NamedPipeClientStream _pipe;

	private DaipcClient(NamedPipeClientStream pipe) => _pipe = pipe;

	/// <summary>Whether the pipe is still connected.</summary>
	public bool IsConnected => _pipe.IsConnected;

	/// <summary>
	/// Lists the agent pipes on this computer.
	/// </summary>
	/// <returns>The pipe names.</returns>
	public static IReadOnlyList<string> FindPipeNames()
	{
		var windows = OperatingSystem.IsWindows();
		var prefix = windows ? "" : "CoreFxPipe_";
		try
		{
			return Directory.GetFiles(windows ? @"\\.\pipe\" : Path.GetTempPath())
				.Select(Path.GetFileName)
				.Where(name => name!.StartsWith(prefix, StringComparison.Ordinal)
					&& name.EndsWith(PipeSuffix, StringComparison.OrdinalIgnoreCase))
				.Select(name => name![prefix.Length..])
				.Order(StringComparer.Ordinal)
				.ToList();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return [];
		}
	}

	/// <summary>
	/// Connects to an agent pipe.
	/// </summary>
	/// <param name="pipeName">The pipe name.</param>
	/// <param name="timeout">How long to wait for the pipe.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The connected client.</returns>
	public static async Task<DaipcClient> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken ct)
	{
		var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		try
		{
			await pipe.ConnectAsync(timeout, ct).ConfigureAwait(false);
			return new DaipcClient(pipe);
		}
		catch
		{
			await pipe.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Registers this app with the agent.
	/// </summary>
	/// <param name="appId">The app id.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The agent's connection to its server.</returns>
	public async Task<AgentState> RegisterAsync(string appId, CancellationToken ct)
	{
		var answer = await CallAsync(new JsonObject { ["cmd"] = "register", ["value"] = appId }, ct).ConfigureAwait(false);
		return new AgentState(answer["connected"]?.GetValue<bool>() == true);
	}

	/// <summary>
	/// Lists the agent's remote sessions.
	/// </summary>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The sessions.</returns>
	public async Task<IReadOnlyList<AgentSession>> GetSessionsAsync(CancellationToken ct)
	{
		var answer = await CallAsync(new JsonObject { ["cmd"] = "sessions" }, ct).ConfigureAwait(false);
		return (answer["sessions"] as JsonArray ?? [])
			.Select(s => new AgentSession((string?)s?["id"] ?? "", (string?)s?["user"] ?? ""))
			.ToList();
	}

	/// <summary>
	/// Asks which server the agent uses.
	/// </summary>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The server URL, or null when the agent has none.</returns>
	public async Task<string?> QueryServerUrlAsync(CancellationToken ct)
	{
		var answer = await CallAsync(new JsonObject { ["cmd"] = "query", ["value"] = "serverurl" }, ct).ConfigureAwait(false);
		return (string?)answer["value"];
	}

	/// <summary>
	/// Asks the agent to call for help.
	/// </summary>
	/// <param name="details">What the user wrote, if anything.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>A task that completes when the agent has taken the request.</returns>
	public Task RequestHelpAsync(string? details, CancellationToken ct) =>
		CallAsync(new JsonObject { ["cmd"] = "requesthelp", ["value"] = details ?? "" }, ct);

	private async Task<JsonNode> CallAsync(JsonObject request, CancellationToken ct)
	{
		var cmd = (string)request["cmd"]!;
		var body = JsonSerializer.SerializeToUtf8Bytes(request);
		var packet = new byte[4 + body.Length];
		BinaryPrimitives.WriteInt32LittleEndian(packet, packet.Length);
		body.CopyTo(packet, 4);
		await _pipe.WriteAsync(packet, ct).ConfigureAwait(false);
		await _pipe.FlushAsync(ct).ConfigureAwait(false);

		var header = new byte[4];
		await _pipe.ReadExactlyAsync(header, ct).ConfigureAwait(false);
		var length = BinaryPrimitives.ReadInt32LittleEndian(header);
		if (length < 4 || length > MaxPacket)
		{
			throw new IOException("Агент прислал пакет недопустимой длины.");
		}
		var answerBytes = new byte[length - 4];
		await _pipe.ReadExactlyAsync(answerBytes, ct).ConfigureAwait(false);
		var answer = JsonNode.Parse(answerBytes) ?? throw new IOException("Агент прислал пустой ответ.");
		if ((string?)answer["cmd"] != cmd)
		{
			throw new IOException("Агент ответил не на тот запрос.");
		}
		return answer;
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
