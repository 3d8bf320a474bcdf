using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NetBoxWindowsAgent.Tests;

/// <summary>
/// Plays the client of /v1/inventory against InventoryServer.Run on a free port.
/// </summary>
public sealed class ServerTests
{
    private const string ScanKey = "a-long-scan-key-0123456789";

    [Fact]
    public async Task ServesInfoAndTheEncryptedCachedInventory()
    {
        using var stop = Start(out var port, "127.0.0.0/8");
        var info = await Send(port, Get("/v1/info"));
        Assert.Equal(200, info.Status);
        Assert.Contains("\"ipcVersion\":1", info.Body);

        var first = await Inventory(port);
        Assert.Equal("SN-DESK-0042", first.GetProperty("serial").GetString());
        Assert.Equal(2, first.GetProperty("nics").GetArrayLength());
        var second = await Inventory(port);
        Assert.Equal(first.GetProperty("collected_at").GetString(), second.GetProperty("collected_at").GetString());
    }

    [Fact]
    public async Task Refusals()
    {
        using var stop = Start(out var port, "127.0.0.0/8");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = new string('a', 32);
        Assert.Equal(401, (await Send(port, Signed(nonce, now, signedTs: now + 1))).Status);
        Assert.Equal(200, (await Send(port, Signed(nonce, now))).Status);
        Assert.Equal(401, (await Send(port, Signed(nonce, now))).Status);
        Assert.Equal(401, (await Send(port, Signed(new string('b', 32), now - 301))).Status);
        Assert.Equal(400, (await Send(port, Signed(new string('C', 32), now))).Status);
        Assert.Equal(405, (await Send(port, "POST /v1/info HTTP/1.1\r\n\r\n")).Status);
        Assert.Equal(404, (await Send(port, Get("/v1/other"))).Status);

        // A client that sends half a head and stays idle is closed after the 10 s receive timeout.
        using var idle = new TcpClient();
        await idle.ConnectAsync(IPAddress.Loopback, port);
        await idle.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET /v1/info HTTP/1.1\r\n"));
        Assert.Equal("", await new StreamReader(idle.GetStream()).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20)));

        using var stopOther = Start(out var other, "10.0.0.0/8");
        // The refused client is answered before it sends anything.
        Assert.Equal(403, (await Send(other, "")).Status);
    }

    private static CancellationTokenSource Start(out int port, params string[] allowed)
    {
        var config = new AgentConfig { Mode = "listen", ScanKey = ScanKey, ListenPort = Agent.FreePort(), AllowedNetworks = [.. allowed] };
        var stop = new CancellationTokenSource();
        _ = new InventoryServer(config, () => HardwareCollector.Collect(config.CollectSoftware, config.MaxSoftwareEntries)).Run(stop.Token);
        port = config.ListenPort;
        return stop;
    }

    private static string Get(string target, string signature = "")
        => $"GET {target} HTTP/1.1\r\nHost: agent\r\nx-agent-signature: {signature}\r\n\r\n";

    /// <summary>
    /// An inventory request signed over signedTs, by default its own ts.
    /// </summary>
    private static string Signed(string nonce, long ts, long? signedTs = null) => Get($"/v1/inventory?nonce={nonce}&ts={ts}",
        Convert.ToHexString(HMACSHA256.HashData(InventoryServer.DeriveKey(ScanKey, "netbox-agent auth v1"),
            Encoding.UTF8.GetBytes($"GET\n/v1/inventory\n{nonce}\n{signedTs ?? ts}"))));

    private static async Task<(int Status, string Body)> Send(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        var answer = await new StreamReader(stream).ReadToEndAsync();
        return (int.Parse(answer.Split(' ')[1]), answer[(answer.IndexOf("\r\n\r\n") + 4)..]);
    }

    /// <summary>
    /// A signed request with a fresh nonce, its answer opened with the encryption key.
    /// </summary>
    private static async Task<JsonElement> Inventory(int port)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var answer = await Send(port, Signed(nonce, ts));
        Assert.Equal(200, answer.Status);
        var body = JsonDocument.Parse(answer.Body).RootElement;
        Assert.Equal(1, body.GetProperty("enc").GetInt32());
        var data = Convert.FromBase64String(body.GetProperty("dataB64").GetString()!);
        var plain = new byte[data.Length - 16];
        using var aes = new AesGcm(InventoryServer.DeriveKey(ScanKey, "netbox-agent enc v1"), 16);
        aes.Decrypt(Convert.FromBase64String(body.GetProperty("ivB64").GetString()!), data[..^16], data[^16..], plain, Encoding.ASCII.GetBytes(nonce));
        return JsonDocument.Parse(plain).RootElement;
    }
}
