/*
 * The caller's part of the update library, in one run: it makes a key pair, signs a release.json
 * for a zip, serves the feed folder on loopback HTTP, stages the release with UpdateClient, passes
 * the swap through ApplyCommand's argument list to UpdateApplyRunner, and starts the new build.
 * A second release whose build exits with code 1 shows the rollback. The "builds" are small shell
 * scripts named app.exe, so the example runs on Linux and macOS.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CalsaZa.Update;

var root = Directory.CreateTempSubdirectory("calsaza-update-example-").FullName;
var feedFolder = Path.Combine(root, "feed");
var install = Path.Combine(root, "install");
Directory.CreateDirectory(install);
WriteBuild(Path.Combine(install, "app.exe"), "1.0.0", 0);

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var verifier = new ReleaseSignatureVerifier([Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())]);

var port = FreePort();
var feedBase = new Uri($"http://127.0.0.1:{port}/feed/");
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
_ = Task.Run(() => Serve(listener, root));
Console.WriteLine($"Feed: {feedBase} (folder {feedFolder})");

using var transport = new HttpUpdateTransport();
var workspace = new UpdateWorkspace(Path.Combine(root, "work"));

// 1.1.0 starts cleanly: the swap stays.
Publish("1.1.0", 0);
await UpdateTo(new ReleaseVersion(1, 0, 0));

// 1.2.0 exits with code 1: the runner restores 1.1.0 and starts it with --update-failed.
Publish("1.2.0", 1);
await UpdateTo(new ReleaseVersion(1, 1, 0));

Thread.Sleep(500);
listener.Stop();
Directory.Delete(root, true);

async Task UpdateTo(ReleaseVersion current)
{
    var options = new UpdateOptions("calsaza", "stable", feedBase, current, "app.exe");
    var outcome = await new UpdateClient(options, transport, verifier, workspace).RunAsync(false, default);
    Console.WriteLine($"Check from {current}: {outcome.Status} {outcome.Failure} {outcome.Staged?.Directory}");
    if (outcome.Staged is null)
    {
        return;
    }

    // The old process the runner waits for: one that has already ended.
    using var old = Process.Start("sh", ["-c", "exit 0"]);
    old.WaitForExit();
    var arguments = new ApplyCommand(install, old.Id, "app.exe", ["--tray"]).ToArguments();
    Console.WriteLine("Apply run: " + string.Join(' ', arguments));
    var command = ApplyCommand.TryParse(arguments)!;
    var result = new UpdateApplyRunner(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3))
        .Run(command, outcome.Staged.Directory, outcome.Staged.Version);
    Console.WriteLine($"Result: {result}; installed: {File.ReadAllLines(Path.Combine(install, "app.exe"))[1]}");
}

void Publish(string version, int exitCode)
{
    var build = Path.Combine(root, "build-" + version);
    Directory.CreateDirectory(build);
    WriteBuild(Path.Combine(build, "app.exe"), version, exitCode);
    var packages = Directory.CreateDirectory(Path.Combine(feedFolder, "calsaza", "packages", version)).FullName;
    var zip = Path.Combine(packages, "app.zip");
    using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
    {
        // The unix mode in the entry keeps the script executable once extracted.
        archive.CreateEntryFromFile(Path.Combine(build, "app.exe"), "app/app.exe").ExternalAttributes = 0b111_101_101 << 16;
    }

    var bytes = File.ReadAllBytes(zip);
    var json = Encoding.UTF8.GetBytes($$$"""
        {"schema":1,"product":"calsaza","channel":"stable","version":"{{{version}}}","expires":"{{{DateTimeOffset.UtcNow.AddDays(7):O}}}",
         "package":{"file":"app.zip","size":{{{bytes.Length}}},"sha256":"{{{Convert.ToHexStringLower(SHA256.HashData(bytes))}}}","root":"app/"}}
        """);
    var channel = Directory.CreateDirectory(Path.Combine(feedFolder, "calsaza", "stable")).FullName;
    File.WriteAllBytes(Path.Combine(channel, "release.json"), json);
    var signature = key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    File.WriteAllText(Path.Combine(channel, "release.json.sig"), Convert.ToBase64String(signature) + "\n");
    Console.WriteLine($"Published {version} ({bytes.Length} bytes, signed)");
}

static void WriteBuild(string path, string version, int exitCode)
{
    File.WriteAllText(path, $"#!/bin/sh\n# build {version}\necho \"  build {version} started: $*\"\nexit {exitCode}\n");
    if (!OperatingSystem.IsWindows())
    {
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }
}

static async Task Serve(HttpListener listener, string folder)
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        var path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
        context.Response.StatusCode = File.Exists(path) ? 200 : 404;
        if (File.Exists(path))
        {
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
        }

        context.Response.Close();
    }
}

static int FreePort()
{
    var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    var port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
}
