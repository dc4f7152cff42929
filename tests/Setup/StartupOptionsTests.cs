/*
 * StartupOptions.Parse: each switch, a value-taking switch at the end, the later action, case.
 */
using CalsaZa.Setup;

namespace CalsaZa.Tests.Setup;

/// <summary>
/// Feeds StartupOptions.Parse argument arrays and compares the whole resulting record, so any field
/// set by mistake fails the test.
/// </summary>
public class StartupOptionsTests
{
    [Fact]
    public void Parse_reads_every_switch()
    {
        var options = StartupOptions.Parse(["--tray", "--activate", "T-1", "--install-agent", @"C:\p.json", "--expect-host", "mesh.example"]);

        Assert.Equal(new StartupOptions(StartupAction.InstallAgent, true, "T-1", @"C:\p.json", "mesh.example"), options);
        Assert.True(options.RequiresElevation);
    }

    [Fact]
    public void Parse_without_arguments_runs_without_elevation()
    {
        var options = StartupOptions.Parse([]);

        Assert.Equal(new StartupOptions(), options);
        Assert.False(options.RequiresElevation);
    }

    [Theory]
    [InlineData("--activate")]
    [InlineData("--install-agent")]
    [InlineData("--expect-host")]
    public void Parse_ignores_a_value_switch_at_the_end(string last)
    {
        // A trailing value switch is dropped without error, and the earlier --tray still applies.
        Assert.Equal(new StartupOptions(StartInTray: true), StartupOptions.Parse(["--tray", last]));
    }

    [Fact]
    public void Parse_takes_the_next_argument_as_the_value_even_when_it_looks_like_a_switch()
    {
        // The value is taken as is, so --tray becomes the token and StartInTray stays false.
        Assert.Equal(new StartupOptions(InstallationToken: "--tray"), StartupOptions.Parse(["--activate", "--tray"]));
    }

    [Fact]
    public void Parse_lets_the_later_action_win_and_ignores_case()
    {
        var options = StartupOptions.Parse(["--INSTALL-AGENT", "p", "--Remove-Agent", "--unknown"]);

        // --Remove-Agent replaces the earlier action, yet the path given after --INSTALL-AGENT
        // stays, and --unknown is skipped.
        Assert.Equal(new StartupOptions(StartupAction.RemoveAgent, ProvisioningPath: "p"), options);
    }
}
