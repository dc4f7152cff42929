/*
 * Setup rules: which copy runs (InstallLocation.DetectMode), the agent settings check
 * (MshFile.Validate) and the provisioning file handed to the elevated run.
 */
using CalsaZa.Setup;

namespace CalsaZa.Tests.Setup;

/// <summary>
/// Covers three setup checks on plain data: the run mode from an executable path, AgentProvisioning
/// validation, and a provisioning file written to a temporary place and read back.
/// </summary>
public class SetupTests
{
    [Theory]
    [InlineData("Programs/CalsaZa/CalsaZa.exe", RunMode.Installed)]
    [InlineData("PROGRAMS/calsaza/calsaza.EXE", RunMode.Installed)]
    [InlineData("Downloads/CalsaZa.exe", RunMode.Portable)]
    [InlineData("Programs/CalsaZa/Old/CalsaZa.exe", RunMode.Portable)]
    [InlineData("", RunMode.Portable)]
    public void DetectMode_knows_the_installed_copy_only(string relative, RunMode expected)
    {
        // The folders are never created. Only the executable directly in Programs/CalsaZa counts
        // as installed, in any letter case; a subfolder, another folder or an empty path is
        // portable.
        var home = Path.Combine(Path.GetTempPath(), "calsaza-home");
        var location = new InstallLocation(Path.Combine(home, "Programs", "CalsaZa"));
        var path = relative.Length == 0 ? "" : Path.Combine(home, relative);

        Assert.Equal(expected, location.DetectMode(path));
    }

    /// <summary>
    /// Refused, in order: no URL, an empty server id, no mesh id, a URL without a scheme, and a URL
    /// whose host differs from the expected one.
    /// </summary>
    [Theory]
    [InlineData(null, "id", "mesh", null)]
    [InlineData("wss://mesh.example/agent.ashx", "", "mesh", null)]
    [InlineData("wss://mesh.example/agent.ashx", "id", null, null)]
    [InlineData("mesh.example/agent.ashx", "id", "mesh", null)]
    [InlineData("wss://other.example/agent.ashx", "id", "mesh", "mesh.example")]
    public void Validate_refuses_incomplete_or_foreign_provisioning(string? url, string? serverId, string? meshId, string? host)
    {
        Assert.Throws<AgentProvisioningException>(() =>
            MshFile.Validate(new AgentProvisioning(url, serverId, meshId), host));
    }

    /// <summary>
    /// A null host skips the host check, and the host comparison ignores case.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("MESH.example")]
    public void Validate_takes_complete_provisioning_for_the_expected_host(string? host)
    {
        MshFile.Validate(new AgentProvisioning("wss://mesh.example/agent.ashx", "id", "mesh"), host);
    }

    [Fact]
    public void Provisioning_survives_the_trip_to_the_elevated_run()
    {
        var provisioning = new AgentProvisioning("wss://mesh.example/agent.ashx", "A1B2", "mesh-7", "Бухгалтерия");

        var path = ProvisioningFile.WriteTemporary(provisioning);
        try
        {
            Assert.Equal(provisioning, ProvisioningFile.Read(path));
        }
        finally
        {
            File.Delete(path);
        }
        // Once the file is gone, reading it fails with exactly AgentProvisioningException.
        Assert.Throws<AgentProvisioningException>(() => ProvisioningFile.Read(path));
    }
}
