/*
 * DaipcClient against the agent stand-in on a pipe of its own: found by name, registered, asked
 * for its server, its sessions and for help.
 */
using CalsaZa.Agent;
using CalsaZa.Stubs.Agent;

namespace CalsaZa.Tests.Setup;

/// <summary>
/// Runs AgentStub on a pipe name made unique with a GUID and talks to it through one DaipcClient.
/// Checks that each call reaches the stub and that the stub's state is read back.
/// </summary>
public class AgentPipeTests
{
    [Fact]
    public async Task Client_registers_and_reads_what_the_agent_holds()
    {
        var pipe = $"CalsaZaTest{Guid.NewGuid():N}-DAIPC";
        var agent = new AgentStub(pipe, "wss://mesh.example/agent.ashx");
        agent.Sessions["s1"] = "engineer";
        using var stop = new CancellationTokenSource();
        var serving = agent.RunAsync(stop.Token);
        try
        {
            Assert.Contains(pipe, DaipcClient.FindPipeNames());
            await using var client = await DaipcClient.ConnectAsync(pipe, TimeSpan.FromSeconds(5), CancellationToken.None);

            var state = await client.RegisterAsync("calsaza", CancellationToken.None);
            var server = await client.QueryServerUrlAsync(CancellationToken.None);
            var snapshot = new AgentSnapshot(state, await client.GetSessionsAsync(CancellationToken.None));
            await client.RequestHelpAsync("не печатает принтер", CancellationToken.None);
            // Clearing after the snapshot lets the later GetSessionsAsync show that sessions are
            // read from the agent on each call.
            agent.Sessions.Clear();

            Assert.True(snapshot.Connection is { Connected: true } && snapshot.HasActiveSession);
            Assert.Equal("wss://mesh.example/agent.ashx", server);
            Assert.Equal(["calsaza"], agent.Registered);
            Assert.Equal(["не печатает принтер"], agent.HelpRequests);
            Assert.Empty(await client.GetSessionsAsync(CancellationToken.None));
            Assert.True(client.IsConnected);
        }
        finally
        {
            // Cancelling and then awaiting the serving task ends the stub's loop even when an
            // assertion has failed.
            stop.Cancel();
            await serving;
        }
    }
}
