using System.Text.Json;

namespace NetBoxWindowsAgent.Tests;

public sealed class ProgramTests
{
    [Fact]
    public async Task HelpAndVersionNeedNoConfig()
    {
        var help = await Agent.Run("--help", "--config", "/nonexistent/config.json");
        Assert.Equal(0, help.Code);
        Assert.Contains("--serve", help.Out);
        var version = await Agent.Run("--version");
        Assert.Equal((0, "0.2.1"), (version.Code, version.Out.Trim()));
    }

    [Theory]
    [InlineData(null, "ERROR: Configuration file not found.")]
    [InlineData("""{"mode": "sync"}""", "mode must be")]
    [InlineData("""{"netbox_url": "ftp://netbox", "api_token": "t", "site": "HQ"}""", "netbox_url is invalid.")]
    [InlineData("""{"netbox_url": "http://netbox", "api_token": "CHANGE_ME", "site": "HQ"}""", "api_token is missing.")]
    [InlineData("""{"netbox_url": "http://netbox", "api_token": "t"}""", "site is missing.")]
    [InlineData("""{"mode": "both", "netbox_url": "http://netbox", "api_token": "t", "site": "HQ", "scan_key": "CHANGE_ME"}""", "scan_key must")]
    [InlineData("""{"mode": "listen", "scan_key": "0123456789abcdef", "listen_port": 65536}""", "listen_port is invalid.")]
    [InlineData("""{"mode": "listen", "scan_key": "0123456789abcdef", "allowed_networks": ["10.0.0.0/33"]}""", "\"10.0.0.0/33\" is not a network")]
    [InlineData("""{"netbox_url": "http://netbox", "api_token": "t", "site": "HQ"}""", "--serve requires")]
    public async Task RefusalsExitWith1(string? json, string message)
    {
        var result = await Agent.Run("--serve", "--config", json == null ? "/nonexistent/config.json" : Agent.Config(json));
        Assert.Equal(1, result.Code);
        Assert.StartsWith("ERROR: ", result.Error);
        Assert.Contains(message, result.Error);
    }

    [Fact]
    public async Task ListenOnlyNeedsNoNetBoxKeysAndSyncsNothing()
    {
        var result = await Agent.Run("--config", Agent.Config("""{"mode": "listen", "scan_key": "0123456789abcdef"}"""));
        Assert.Equal(0, result.Code);
        Assert.Contains("nothing to sync", result.Out);
    }

    [Fact]
    public async Task PrintsTheInventoryOfTheWindowsStandIn()
    {
        var result = await Agent.Run("--print", "--config", Agent.Config("""{"mode": "listen", "scan_key": "0123456789abcdef", "max_software_entries": 3}"""));
        Assert.Equal(0, result.Code);
        var document = JsonDocument.Parse(result.Out).RootElement;
        Assert.Equal("SN-DESK-0042", document.GetProperty("serial").GetString());
        Assert.Equal("23H2", document.GetProperty("os_display_version").GetString());
        // The configuration with IPEnabled false is left out; the virtual adapter has no name.
        Assert.Equal(["Ethernet", ""], Values(document, "nics", "name"));
        Assert.Equal(["NVME-0001", "HDD-0002"], Values(document, "disks", "serial"));
        Assert.Equal(["BANK 0", "DIMM2"], Values(document, "memory_modules", "bank"));
        // Beta Runtime is a system component, Alpha Tools stands in both views, Zeta Player is cut.
        Assert.Equal(["Alpha Tools", "Delta Viewer", "Gamma Editor"], Values(document, "software", "name"));
    }

    private static string[] Values(JsonElement document, string list, string key)
        => document.GetProperty(list).EnumerateArray().Select(x => x.GetProperty(key).GetString()!).ToArray();
}
