using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace NetBoxWindowsAgent.Tests;

public sealed class SyncTests
{
    private static readonly string[] Collections =
    [
        "dcim/regions", "dcim/sites", "dcim/locations", "dcim/manufacturers", "dcim/device-types", "dcim/device-roles",
        "extras/tags", "dcim/devices", "plugins/inventory/assets", "dcim/interfaces", "ipam/ip-addresses", "dcim/inventory-items"
    ];

    [Fact]
    public async Task SyncWritesTheMachineAndASecondSyncFindsIt()
    {
        using var netBox = new NetBoxStandIn();
        var config = netBox.Config("secret", "");
        var first = await Agent.Run("--config", config);
        Assert.Equal((0, ""), (first.Code, first.Error));
        Assert.Contains("Synchronized: device #1, asset #1", first.Out);
        int[] expected = [1, 1, 1, 1, 1, 1, 2, 1, 1, 2, 4, 5];
        Assert.Equal(expected, await netBox.Counts());

        var device = (await netBox.List("dcim/devices", "")).Single();
        Assert.Equal((1, "SN-DESK-0042", "IT"), (device.GetProperty("location").GetInt32(),
            device.GetProperty("serial").GetString(), device.GetProperty("custom_fields").GetProperty("owner").GetString()));
        var address = (await netBox.List("ipam/ip-addresses", "address=10.20.30.40%2F24")).Single();
        Assert.Equal(("dhcp", 1), (address.GetProperty("status").GetString(), address.GetProperty("assigned_object_id").GetInt32()));
        Assert.Single(await netBox.List("ipam/ip-addresses", "address=fe80%3A%3A1c2d%3A3e4f%3A5a6b%3A7c8d%2F64"));
        Assert.Single(await netBox.List("dcim/inventory-items", "name=DIMM2&description=Example%20RAM%2C%208%20GiB"));

        var second = await Agent.Run("--config", config);
        Assert.Contains("Synchronized: device #1, asset #1", second.Out);
        Assert.Equal(expected, await netBox.Counts());
    }

    [Fact]
    public async Task SwitchedOffPartsAreNotWritten()
    {
        using var netBox = new NetBoxStandIn();
        var result = await Agent.Run("--config", netBox.Config("secret", """, "create_interfaces": false, "create_hardware_modules": false"""));
        Assert.Equal(0, result.Code);
        int[] expected = [1, 1, 1, 1, 1, 1, 2, 1, 1, 0, 0, 0];
        Assert.Equal(expected, await netBox.Counts());
    }

    [Fact]
    public async Task DryRunWritesNothing()
    {
        using var netBox = new NetBoxStandIn();
        var result = await Agent.Run("--dry-run", "--config", netBox.Config("secret", ""));
        Assert.Equal(0, result.Code);
        Assert.Contains("Dry run successful; nothing was written.", result.Out);
        Assert.All(await netBox.Counts(), count => Assert.Equal(0, count));
    }

    [Fact]
    public async Task WrongTokenEndsInNetBoxsRefusal()
    {
        using var netBox = new NetBoxStandIn();
        var result = await Agent.Run("--config", netBox.Config("wrong", ""));
        Assert.Equal(1, result.Code);
        Assert.Contains("403", result.Error);
        Assert.Contains("Invalid token.", result.Error);
    }

    /// <summary>
    /// stubs/netbox.py on a free port, with the token "secret".
    /// </summary>
    private sealed class NetBoxStandIn : IDisposable
    {
        private readonly int _port = Agent.FreePort();
        private readonly Process _process;
        private readonly HttpClient _http = new();

        public NetBoxStandIn()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "netbox.py")))
            {
                directory = directory.Parent!;
            }
            _process = Process.Start("python3", [Path.Combine(directory.FullName, "stubs", "netbox.py"), _port.ToString(), "secret"]);
            _http.DefaultRequestHeaders.Add("Authorization", "Token secret");
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", _port);
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Config(string token, string more) => Agent.Config($$"""
            {"netbox_url": "http://127.0.0.1:{{_port}}", "api_token": "{{token}}", "site": "HQ", "location": "Floor 2",
             "region": "North", "tags": ["windows", "Managed"], "custom_fields": {"owner": "IT"}{{more}}}
            """);

        public async Task<List<JsonElement>> List(string collection, string query)
            => JsonDocument.Parse(await _http.GetStringAsync($"http://127.0.0.1:{_port}/api/{collection}/?{query}"))
                .RootElement.GetProperty("results").EnumerateArray().ToList();

        public async Task<int[]> Counts()
        {
            var counts = new List<int>();
            foreach (var collection in Collections)
            {
                counts.Add((await List(collection, "")).Count);
            }
            return [.. counts];
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
            _http.Dispose();
        }
    }
}
