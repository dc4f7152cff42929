/*
 * Starts the agent stand-in: dotnet run --project stubs/Agent -- --server-url URL [--pipe NAME]
 * [--disconnected]. Lines on standard input change its sessions: "add ID USER", "remove ID",
 * "clear"; "quit" or the end of input stops it.
 */
using CalsaZa.Stubs.Agent;

string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

var pipe = Option("--pipe", "CalsaZaStub-DAIPC");
var stub = new AgentStub(pipe, Option("--server-url", "wss://127.0.0.1:4443/agent.ashx"), !args.Contains("--disconnected"));
using var stop = new CancellationTokenSource();
var serving = stub.RunAsync(stop.Token);
Console.WriteLine($"agent stand-in on pipe {pipe}");

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    switch (parts)
    {
        case ["add", var id, var user]: stub.Sessions[id] = user; break;
        case ["add", var id]: stub.Sessions[id] = "engineer"; break;
        case ["remove", var id]: stub.Sessions.TryRemove(id, out _); break;
        case ["clear"]: stub.Sessions.Clear(); break;
        default: Console.WriteLine("commands: add ID [USER], remove ID, clear, quit"); break;
    }
}
stop.Cancel();
await serving;
