/*
 * Serves the inventory over a minimal HTTP/1.1 listener. Run accepts TCP connections and passes
 * each to Handle, which maps the peer address back to IPv4 where needed, gets a status and a JSON
 * body from Respond, and writes one response before closing. Respond checks, in order, the address
 * allow-list, the request head, method, path, nonce and timestamp format, clock skew, the HMAC
 * signature and nonce reuse, and only then encrypts the document. All handlers share the nonce
 * table and one cached serialized document.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NetBoxWindowsAgent;

// Usługa inventory agenta: GET /v1/inventory?nonce=&ts=, uwierzytelnione
// i poufne. HTTP/1.1 (bez keep-alive), limit czasu na połączenie.

internal sealed class InventoryServer
{
    private AgentConfig _config;
    private Func<HardwareInfo> _collect;
    private readonly byte[] _authKey;
    private readonly byte[] _encKey;
    /// <summary>
    /// Maps each accepted nonce to its Unix receipt time; it is a concurrent dictionary because
    /// handlers run on separate tasks.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _nonces = new();
    private readonly List<IPNetwork> _allowed;
    private readonly SemaphoreSlim _collectLock = new(1, 1);
    /// <summary>
    /// Serialized document and the UTC time it was built; both are read and written only while
    /// _collectLock is held.
    /// </summary>
    private byte[]? _cached;
    private DateTime _cachedAt;

    /// <summary>
    /// Exactly 32 lowercase hex characters; uppercase hex is rejected.
    /// </summary>
    private static readonly Regex NonceFormat = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    public InventoryServer(AgentConfig config, Func<HardwareInfo> collect)
    {
        _config = config;
        _collect = collect;
        // Both keys come from the same scan key with different labels, so the signing key and the
        // encryption key differ.
        _authKey = DeriveKey(_config.ScanKey, "netbox-agent auth v1");
        _encKey = DeriveKey(_config.ScanKey, "netbox-agent enc v1");
        // An entry that IPNetwork.Parse cannot read throws here, so construction fails.
        _allowed = _config.AllowedNetworks.Select(IPNetwork.Parse).ToList();
    }

    public static byte[] DeriveKey(string secret, string purpose)
        => HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(purpose));

    public async Task Run(CancellationToken cancel)
    {
        // IPv6Any with DualMode takes IPv4 and IPv6 on one socket; IPv4 peers then show up as
        // IPv4-mapped IPv6 addresses.
        var listener = new TcpListener(IPAddress.IPv6Any, _config.ListenPort);
        listener.Server.DualMode = true;
        listener.Start();

        Console.WriteLine($"Listening on TCP port {_config.ListenPort} (protocol v{AgentConfig.ListenProtocol}).");

        while (!cancel.IsCancellationRequested)
        {
            // Cancelling makes this throw OperationCanceledException out of Run rather than ending
            // the loop quietly.
            var client = await listener.AcceptTcpClientAsync(cancel);
            // Not awaited, so a slow client does not hold up the next accept.
            _ = Task.Run(() => Handle(client), cancel);
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                // ReadRequest takes its deadline from stream.ReadTimeout, so these values must be
                // set before Respond runs.
                client.SendTimeout = 10_000;
                client.ReceiveTimeout = 10_000;

                var stream = client.GetStream();
                var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;

                if (remote.IsIPv4MappedToIPv6)
                {
                    remote = remote.MapToIPv4();
                }

                var (status, body) = await Respond(stream, remote);
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                // Content-Length counts the UTF-8 bytes of the body, not its characters.
                var header = $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bodyBytes.Length}\r\n"
                    + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";

                // Async writes ignore SendTimeout, so the answer gets a deadline of its own.
                using var sendTimeout = new CancellationTokenSource(client.SendTimeout);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header), sendTimeout.Token);
                await stream.WriteAsync(bodyBytes, sendTimeout.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
            }
        }
    }

    private async Task<(string Status, string Json)> Respond(NetworkStream stream, IPAddress remote)
    {
        // Checked before the request is read, so a refused peer gets 403 whatever it sends.
        if (_allowed.Count > 0 && !_allowed.Any(network => network.Contains(remote)))
        {
            return ("403 Forbidden", Error("address not allowed"));
        }

        var request = await ReadRequest(stream);

        if (request is null)
        {
            return ("400 Bad Request", Error("bad request"));
        }

        var (method, target, headers) = request.Value;

        if (method != "GET")
        {
            return ("405 Method Not Allowed", Error("only GET"));
        }

        var path = target.Split('?')[0];
        var query = ParseQuery(target);

        if (path == "/v1/info")
        {
            return ("200 OK", JsonSerializer.Serialize(new
            {
                server = "netbox-windows-agent",
                version = AgentConfig.Version,
                ipcVersion = AgentConfig.ListenProtocol
            }));
        }

        if (path != "/v1/inventory")
        {
            return ("404 Not Found", Error("not found"));
        }

        var nonce = query.GetValueOrDefault("nonce", "");

        if (!NonceFormat.IsMatch(nonce) || !long.TryParse(query.GetValueOrDefault("ts", ""), out var ts))
        {
            return ("400 Bad Request", Error("nonce or ts missing"));
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Example: with now=1000, a ts from 700 through 1300 passes and 1301 fails.
        if (Math.Abs(now - ts) > 300)
        {
            return ("401 Unauthorized", Error("clock skew too large"));
        }

        // The signed text holds the fixed method and path, the nonce and ts, so changing ts or the
        // nonce breaks the signature.
        var expected = HMACSHA256.HashData(_authKey, Encoding.UTF8.GetBytes($"GET\n/v1/inventory\n{nonce}\n{ts}"));
        byte[] actual;

        try
        {
            // A missing header gives an empty array, and bad hex falls back to one as well;
            // FixedTimeEquals returns false when the lengths differ.
            actual = Convert.FromHexString(headers.GetValueOrDefault("x-agent-signature", ""));
        }
        catch (FormatException)
        {
            actual = [];
        }

        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            return ("401 Unauthorized", Error("wrong key"));
        }

        // Entries live 600 seconds, twice the skew window. Example: a nonce accepted at now=1000
        // with ts=1300 is pruned after 1600, and by 1601 that ts already fails, since 1601-1300 >
        // 300.
        foreach (var item in _nonces.Where(item => now - item.Value > 600).Select(item => item.Key).ToList())
        {
            _nonces.TryRemove(item, out _);
        }

        // A nonce is recorded only after its signature checks out, so unsigned requests cannot
        // fill the table.
        if (!_nonces.TryAdd(nonce, now))
        {
            return ("401 Unauthorized", Error("nonce reused"));
        }

        var body = await Inventory();
        // A fresh 12-byte IV is drawn for each response, even when the body comes from the cache.
        var iv = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[body.Length];
        var tag = new byte[16];

        using (var aes = new AesGcm(_encKey, 16))
        {
            // The request nonce is the associated data, so the client needs that same nonce to
            // decrypt and verify.
            aes.Encrypt(iv, body, cipher, tag, Encoding.ASCII.GetBytes(nonce));
        }

        var ivB64 = Convert.ToBase64String(iv);
        // The 16-byte tag is appended after the ciphertext in dataB64.
        var dataB64 = Convert.ToBase64String(cipher.Concat(tag).ToArray());

        return ("200 OK", JsonSerializer.Serialize(new { enc = 1, ivB64, dataB64 }));
    }

    private async Task<byte[]> Inventory()
    {
        await _collectLock.WaitAsync();

        try
        {
            // Example: with 300 seconds, a document built at 12:00:00 is reused until 12:05:00 and
            // rebuilt on the first request after that.
            if (_cached is null || DateTime.UtcNow - _cachedAt > TimeSpan.FromSeconds(Math.Max(0, _config.InventoryCacheSeconds)))
            {
                // If _collect throws, the exception propagates, the old cache stays, and finally
                // still frees the lock.
                _cached = JsonSerializer.SerializeToUtf8Bytes(InventoryDocument.Build(_collect()));
                _cachedAt = DateTime.UtcNow;
            }

            return _cached;
        }
        finally
        {
            _collectLock.Release();
        }
    }

    /// <summary>
    /// Reads only the request head and ignores any body. Returns null if no blank line arrives
    /// within 8192 bytes or before the peer closes. Async reads ignore ReceiveTimeout, so the whole
    /// head must arrive within it, else the read is cancelled.
    /// </summary>
    private static async Task<(string Method, string Target, Dictionary<string, string> Headers)?> ReadRequest(NetworkStream stream)
    {
        // A head longer than 8192 bytes never shows its blank line in the buffer and so yields
        // null.
        var buffer = new byte[8192];
        var length = 0;
        using var timeout = new CancellationTokenSource(stream.ReadTimeout);

        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);

            if (read == 0)
            {
                break;
            }

            length += read;

            // The whole buffer is decoded again on each pass, because the terminator can span two
            // reads.
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n"))
            {
                break;
            }
        }

        var text = Encoding.ASCII.GetString(buffer, 0, length);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);

        if (split < 0)
        {
            return null;
        }

        var lines = text[..split].Split("\r\n");
        // Needs exactly three parts split on single spaces, e.g. "GET /v1/info HTTP/1.1".
        var requestLine = lines[0].Split(' ');

        if (requestLine.Length != 3)
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');

            if (colon > 0)
            {
                // Names are lowercased and the last duplicate wins; lines with no colon, or one at
                // position 0, are skipped.
                headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
            }
        }

        return (requestLine[0], requestLine[1], headers);
    }

    private static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>();
        var start = target.IndexOf('?');

        if (start < 0)
        {
            return result;
        }

        var query = target[(start + 1)..];

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // Example: "/v1/inventory?nonce=ab&ts=5&x" gives nonce="ab", ts="5", x=""; a later
            // duplicate key overwrites an earlier one, and "+" is not turned into a space.
            result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }

        return result;
    }

    /// <summary>
    /// Every failing check returns a JSON object with a single "error" string.
    /// </summary>
    private static string Error(string text) => JsonSerializer.Serialize(new { error = text });
}
