/*
 * The update library: the feed's order of checks, versions, staging with its refusals, the
 * workspace, the installer's swap and rollback, and the runner's report of a failed rollback. The
 * feed is an in-memory transport signed with a key made for the test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CalsaZa.Update;

namespace CalsaZa.Tests.Update;

/// <summary>
/// Each test gets its own temporary folder, a fresh P-256 key and an in-memory transport. Publish
/// puts a signed release description and its package into the transport. Feed() and Client()
/// connect ReleaseFeed or UpdateClient to these, with a verifier that trusts only that key.
/// Installer, runner and command tests use folders made by Folder in the same directory, which
/// Dispose deletes.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calsaza-update-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly MemoryTransport _transport = new();
    /// <summary>
    /// Product calsaza on channel stable, with 1.0.1 as the running version and app.exe as the
    /// executable a staged build has to contain.
    /// </summary>
    private readonly UpdateOptions _options = new("calsaza", "stable", new Uri("http://127.0.0.1/feed/"), new ReleaseVersion(1, 0, 1), "app.exe");

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each case breaks one thing: no files at all, a replaced signature file, a signed description
    /// with schema 2 and nothing else, a signed description for another channel, or one that
    /// expired a day ago.
    /// </summary>
    [Theory]
    [InlineData("network", UpdateFailure.Network)]
    [InlineData("signature", UpdateFailure.Signature)]
    [InlineData("description", UpdateFailure.Description)]
    [InlineData("channel", UpdateFailure.Description)]
    [InlineData("expired", UpdateFailure.Expired)]
    public async Task Feed_refuses_in_order(string fault, UpdateFailure expected)
    {
        Publish(Zip(("app.exe", "new")), channel: fault == "channel" ? "beta" : "stable",
            expires: fault == "expired" ? DateTimeOffset.UtcNow.AddDays(-1) : null);
        if (fault == "network") _transport.Files.Clear();
        if (fault == "signature") _transport.Files[Feed("stable/release.json.sig")] = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[64]));
        if (fault == "description") Sign(Encoding.UTF8.GetBytes("{\"schema\":2}"));

        var (failure, description) = await Feed().ReadAsync(default);

        Assert.Equal(expected, failure);
        Assert.Null(description);
    }

    [Fact]
    public async Task Client_stages_a_newer_release_then_reuses_it()
    {
        // Only entries under the app/ root are staged, with the root stripped, so lib/x.dll lands
        // in the staged folder and other.txt does not.
        Publish(Zip(("app/app.exe", "new"), ("app/lib/x.dll", "x"), ("other.txt", "-")), root: "app/");

        var outcome = await Client().RunAsync(false, default);

        Assert.Equal(UpdateStatus.Ready, outcome.Status);
        Assert.Equal("x", File.ReadAllText(Path.Combine(outcome.Staged!.Directory, "lib", "x.dll")));
        Assert.False(File.Exists(Path.Combine(outcome.Staged.Directory, "other.txt")));
        // With the package gone from the transport, a second run is still Ready, so the staged
        // build is reused rather than downloaded again.
        _transport.Files.Remove(Feed("packages/1.2.0/app.zip"));
        Assert.Equal(UpdateStatus.Ready, (await Client().RunAsync(false, default)).Status);
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("size")]
    [InlineData("escape")]
    [InlineData("no-executable")]
    public async Task Client_refuses_a_bad_package(string fault)
    {
        var zip = fault switch
        {
            "escape" => Zip(("app.exe", "new"), ("../evil.txt", "x")),
            "no-executable" => Zip(("readme.txt", "x")),
            _ => Zip(("app.exe", "new")),
        };
        // The hash case hashes a one-byte array instead of the zip, and the size case declares one
        // byte too many. The ../ entry must not be written outside.
        Publish(zip, sizeDelta: fault == "size" ? 1 : 0, shaOf: fault == "hash" ? [1] : null);

        var outcome = await Client().RunAsync(false, default);

        Assert.Equal((UpdateStatus.Failed, UpdateFailure.Package), (outcome.Status, outcome.Failure));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Fact]
    public async Task Client_skips_a_failed_version_unless_retried_and_ignores_an_older_one()
    {
        Publish(Zip(("app.exe", "new")));
        // 1.2.0, the version Publish offers by default, is marked failed first, so only a retry
        // stages it. A release equal to the running 1.0.1 is up to date.
        new UpdateWorkspace(Path.Combine(_dir, "work")).MarkFailed(new ReleaseVersion(1, 2, 0));

        Assert.Equal(UpdateStatus.Skipped, (await Client().RunAsync(false, default)).Status);
        Assert.Equal(UpdateStatus.Ready, (await Client().RunAsync(true, default)).Status);
        Publish(Zip(("app.exe", "old")), version: "1.0.1");
        Assert.Equal(UpdateStatus.UpToDate, (await Client().RunAsync(false, default)).Status);
    }

    /// <summary>
    /// 1.10.0 is newer than 1.9.5 because parts compare as numbers, and ToString gives back the
    /// same text.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.5", 1)]
    [InlineData("2.0.0", "2.0.0", 0)]
    [InlineData("0.9.99999", "1.0.0", -1)]
    public void Versions_compare_by_number(string left, string right, int sign)
    {
        Assert.True(ReleaseVersion.TryParse(left, out var a));
        Assert.True(ReleaseVersion.TryParse(right, out var b));
        Assert.Equal(sign, Math.Sign(a.CompareTo(b)));
        Assert.Equal(left, a.ToString());
    }

    /// <summary>
    /// Refused: two parts, a leading zero, a part of 100000 (99999 is accepted above), a negative
    /// part, and a suffix.
    /// </summary>
    [Theory]
    [InlineData("1.2")]
    [InlineData("1.02.3")]
    [InlineData("1.2.100000")]
    [InlineData("1.2.-3")]
    [InlineData("1.2.3-beta")]
    public void Versions_refuse_malformed_text(string text)
    {
        Assert.False(ReleaseVersion.TryParse(text, out _));
    }

    [Fact]
    public void Informational_version_drops_its_suffix_and_unknown_is_no_release()
    {
        Assert.True(ReleaseVersion.TryParseInformational("2.4.1-beta+abc", out var version));
        Assert.Equal(new ReleaseVersion(2, 4, 1), version);
        Assert.True(ReleaseVersion.Unknown < new ReleaseVersion(0, 0, 1));
    }

    [Fact]
    public void Workspace_finds_the_newest_staged_build_and_removes_stale_ones()
    {
        var workspace = new UpdateWorkspace(Path.Combine(_dir, "work"));
        // 1.4.0 has no app.exe and 1.0.0 is not newer than the running 1.0.1, so FindStaged picks
        // 1.3.0. RemoveStale for 1.3.0 then deletes 1.0.0 and 1.3.0 and leaves 1.4.0.
        foreach (var (version, withExe) in new[] { ("1.0.0", true), ("1.3.0", true), ("1.4.0", false) })
        {
            Directory.CreateDirectory(Path.Combine(workspace.StagedDirectory, version));
            if (withExe) File.WriteAllText(Path.Combine(workspace.StagedDirectory, version, "app.exe"), "");
        }

        Assert.Equal(new ReleaseVersion(1, 3, 0), workspace.FindStaged(new ReleaseVersion(1, 0, 1), "app.exe")!.Version);
        workspace.RemoveStale(new ReleaseVersion(1, 3, 0));
        Assert.Equal(["1.4.0"], Directory.GetDirectories(workspace.StagedDirectory).Select(Path.GetFileName));
        Assert.Null(workspace.FailedVersion);
    }

    [Fact]
    public void Installer_applies_keeps_the_previous_build_and_rolls_back()
    {
        var install = Folder("install", "old");
        var installer = new UpdateInstaller(install, moveAttempts: 2, moveDelay: TimeSpan.Zero);

        installer.Apply(Folder("staged", "new"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "app.exe")));
        Assert.True(installer.HasPrevious);

        // Rollback puts the old build back and leaves the rejected one beside it as
        // install.failed. With nothing left to restore, a second rollback is refused.
        installer.Rollback();
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install + ".failed", "app.exe")));
        Assert.Throws<InvalidOperationException>(installer.Rollback);
    }

    [Fact]
    public void Runner_does_not_report_a_rollback_that_failed()
    {
        var install = Folder("install", "old");
        // The new build loses the retained previous build and fails its health check.
        var staged = Folder("staged", "#!/bin/sh\nrm -rf \"$(dirname \"$0\").previous\"\nexit 1\n");
        // 0b111_101_101 is mode 0755, so the script can be executed.
        File.SetUnixFileMode(Path.Combine(staged, "app.exe"), (UnixFileMode)0b111_101_101);
        // Running true to completion gives a real process id whose process has already exited.
        using var old = System.Diagnostics.Process.Start("true");
        old.WaitForExit();

        var result = new UpdateApplyRunner(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5))
            .Run(new ApplyCommand(install, old.Id, "app.exe", []), staged, new ReleaseVersion(1, 2, 0));

        Assert.Equal(ApplyResult.RollbackFailed, result);
    }

    [Fact]
    public void Apply_command_survives_its_own_argument_list()
    {
        // A relaunch argument with a space and the optional ready signal check that ToArguments
        // and TryParse agree.
        var command = new ApplyCommand(Path.GetFullPath(_dir), 42, "App.EXE", ["--tray", "a b"], "CalsaZa.Update.0f");

        var parsed = ApplyCommand.TryParse([.. command.ToArguments()]);

        Assert.NotNull(parsed);
        Assert.Equal((command.InstallDirectory, 42, "App.EXE", "CalsaZa.Update.0f"), (parsed.InstallDirectory, parsed.WaitProcessId, parsed.ExecutableName, parsed.ReadySignal));
        Assert.Equal(["--tray", "a b"], parsed.RelaunchArguments);
    }

    /// <summary>
    /// Each tail breaks one rule: a relative install folder, a process id of 0 or -1, an executable
    /// in a subfolder, an executable not ending in .exe, a ready signal with a backslash, an
    /// unknown option, or a switch missing its value.
    /// </summary>
    [Theory]
    [InlineData("--install-dir relative --wait-pid 1 --executable a.exe")]
    [InlineData("--install-dir {0} --wait-pid 0 --executable a.exe")]
    [InlineData("--install-dir {0} --wait-pid -1 --executable a.exe")]
    [InlineData("--install-dir {0} --wait-pid 1 --executable sub/a.exe")]
    [InlineData("--install-dir {0} --wait-pid 1 --executable a.sh")]
    [InlineData("--install-dir {0} --wait-pid 1 --executable a.exe --ready-signal Global\\x")]
    [InlineData("--install-dir {0} --wait-pid 1 --executable a.exe --other x")]
    [InlineData("--install-dir {0} --wait-pid 1 --executable")]
    public void Apply_command_refuses_what_it_does_not_expect(string tail)
    {
        // Splitting on spaces is why no value in these tails contains one; {0} becomes the
        // absolute test folder.
        string[] arguments = [UpdateArguments.Apply, .. string.Format(tail, Path.GetFullPath(_dir)).Split(' ')];

        Assert.Null(ApplyCommand.TryParse(arguments));
    }

    [Fact]
    public void Installer_leaves_the_installation_when_the_source_is_missing()
    {
        var install = Folder("install", "old");

        // A missing source folder throws, and the old build stays in place.
        Assert.Throws<DirectoryNotFoundException>(() => new UpdateInstaller(install).Apply(Path.Combine(_dir, "none")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.exe")));
    }

    private string Folder(string name, string content)
    {
        var path = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        File.WriteAllText(Path.Combine(path, "app.exe"), content);
        return path;
    }

    private ReleaseFeed Feed() => new(_options, _transport, Verifier());

    private UpdateClient Client() => new(_options, _transport, Verifier(), new UpdateWorkspace(Path.Combine(_dir, "work")));

    private ReleaseSignatureVerifier Verifier() => new([Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo())]);

    /// <summary>
    /// Description and package URIs sit under the feed base plus the product name.
    /// </summary>
    private static Uri Feed(string path) => new("http://127.0.0.1/feed/calsaza/" + path);

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray, so its central directory is written into the
        // stream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return stream.ToArray();
    }

    private void Publish(byte[] zip, string channel = "stable", string version = "1.2.0", string root = "",
        DateTimeOffset? expires = null, int sizeDelta = 0, byte[]? shaOf = null)
    {
        // shaOf lets a test declare the hash of other bytes while the zip itself is published
        // unchanged.
        var sha = Convert.ToHexStringLower(SHA256.HashData(shaOf ?? zip));
        // With $$$ only triple braces interpolate. expires defaults to a week ahead in round-trip
        // format, and sizeDelta moves the declared size away from the real length.
        var json = $$$"""
            {"schema":1,"product":"calsaza","channel":"{{{channel}}}","version":"{{{version}}}",
             "expires":"{{{(expires ?? DateTimeOffset.UtcNow.AddDays(7)):O}}}",
             "package":{"file":"app.zip","size":{{{zip.Length + sizeDelta}}},"sha256":"{{{sha}}}","root":"{{{root}}}"}}
            """;
        Sign(Encoding.UTF8.GetBytes(json));
        _transport.Files[Feed($"packages/{version}/app.zip")] = zip;
    }

    private void Sign(byte[] json)
    {
        // The description always goes to the stable path, so a channel mismatch can only be
        // detected inside the signed text.
        _transport.Files[Feed("stable/release.json")] = json;
        // IEEE P1363 gives the fixed r-then-s form, 64 bytes for P-256, stored as Base64 text with
        // a trailing newline.
        var signature = _key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        _transport.Files[Feed("stable/release.json.sig")] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature) + "\n");
    }

    private sealed class MemoryTransport : IUpdateTransport
    {
        public Dictionary<Uri, byte[]> Files { get; } = [];

        /// <summary>
        /// A missing URI throws HttpRequestException, which is what the network case provokes by
        /// clearing Files.
        /// </summary>
        public Task<byte[]> ReadAsync(Uri uri, int maximumLength, CancellationToken cancellationToken)
            => Files.TryGetValue(uri, out var bytes) ? Task.FromResult(bytes) : throw new HttpRequestException("404");

        public async Task DownloadAsync(Uri uri, Stream destination, long expectedLength, CancellationToken cancellationToken)
            => await destination.WriteAsync(Files.TryGetValue(uri, out var bytes) ? bytes : throw new HttpRequestException("404"), cancellationToken);
    }
}
