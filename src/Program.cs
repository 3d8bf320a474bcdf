/*
 * Runs the command-line entry point of the agent, which loads and validates a JSON configuration
 * and then prints, serves or synchronizes the hardware inventory. The --help and --version flags
 * are handled before any configuration is read. After validation, the flags pick one path: --print
 * writes the inventory document as JSON, --serve hands a collection function to InventoryServer,
 * and otherwise the inventory is collected once and sent to NetBox through SyncService. Errors
 * become a message chain on standard error and exit code 1, while cancellation exits with 0.
 */
using System.Text.Json;
using NetBoxWindowsAgent;

internal class Program
{
    internal static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Contains("--help"))
            {
                PrintHelp();
                return 0;
            }
            if (args.Contains("--version"))
            {
                Console.WriteLine(AgentConfig.Version);
                return 0;
            }

            // Without --config, config.json next to the executable is used.
            var configFile = ArgumentValue(args, "--config") ?? Path.Combine(AppContext.BaseDirectory, "config.json");
            if (!File.Exists(configFile))
            {
                throw new FileNotFoundException("Configuration file not found.", configFile);
            }

            var json = await File.ReadAllTextAsync(configFile);
            var config = JsonSerializer.Deserialize<AgentConfig>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidOperationException("Configuration is empty.");
            ValidateConfig(config);

            // The server receives this function rather than a finished snapshot, which lets it run
            // a new collection whenever it calls it.
            HardwareInfo Collect() => HardwareCollector.Collect(config.CollectSoftware, config.MaxSoftwareEntries);

            if (args.Contains("--print"))
            {
                Console.WriteLine(JsonSerializer.Serialize(InventoryDocument.Build(Collect()), new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }

            if (args.Contains("--serve"))
            {
                if (!config.Listens)
                {
                    throw new InvalidOperationException("--serve requires \"mode\": \"listen\" or \"both\".");
                }
                using var cancel = new CancellationTokenSource();
                // Setting e.Cancel keeps the process from being killed on Ctrl+C, so the token
                // cancels and Run can end normally.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
                await new InventoryServer(config, Collect).Run(cancel.Token);
                return 0;
            }

            if (!config.SyncsNetBox)
            {
                Console.WriteLine("Mode \"listen\": nothing to sync. The inventory is served by \"agent.exe --serve\".");
                return 0;
            }

            var dryRun = args.Contains("--dry-run");
            var hardware = Collect();
            Console.WriteLine($"Collected: {hardware.Hostname}, {hardware.Manufacturer} {hardware.Model}, S/N {hardware.Serial}");

            using var client = new NetBoxClient(config);
            var result = await new SyncService(client, config).Sync(hardware, dryRun);
            Console.WriteLine(dryRun ? "Dry run successful; nothing was written." : $"Synchronized: device #{result.Device}, asset #{result.Asset}");
            return 0;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var messages = new List<string>();
            // Walks the inner-exception chain and skips repeated messages. For example, an outer
            // "A" wrapping "A" wrapping "B" prints "ERROR: A -> B".
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (!messages.Contains(current.Message))
                {
                    messages.Add(current.Message);
                }
            }
            Console.Error.WriteLine("ERROR: " + string.Join(" -> ", messages));
            return 1;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the argument right after the first occurrence of key. For example, ["--config",
    /// "c.json"] gives "c.json", and a trailing "--config" gives null.
    /// </summary>
    internal static string? ArgumentValue(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Checks that apply to every mode come first. NetBox settings are only checked when the mode
    /// syncs, and listener settings only when it listens, so "both" must pass both groups.
    /// </summary>
    internal static void ValidateConfig(AgentConfig config)
    {
        if (config.Mode is not (AgentConfig.ModeNetBox or AgentConfig.ModeListen or AgentConfig.ModeBoth))
        {
            throw new InvalidOperationException("mode must be \"netbox\", \"listen\" or \"both\".");
        }
        if (config.MaxSoftwareEntries is < 0 or > 1000)
        {
            throw new InvalidOperationException("max_software_entries must be between 0 and 1000.");
        }
        if (config.SyncsNetBox)
        {
            // Only absolute http or https URLs are accepted.
            if (!Uri.TryCreate(config.NetBoxUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            {
                throw new InvalidOperationException("netbox_url is invalid.");
            }
            if (string.IsNullOrWhiteSpace(config.ApiToken) || config.ApiToken == "CHANGE_ME")
            {
                throw new InvalidOperationException("api_token is missing.");
            }
            if (string.IsNullOrWhiteSpace(config.DeviceRole))
            {
                throw new InvalidOperationException("device_role is missing.");
            }
            if (string.IsNullOrWhiteSpace(config.Site))
            {
                throw new InvalidOperationException("site is missing. NetBox requires a site for every DCIM device; only location is optional.");
            }
        }
        if (config.Listens)
        {
            if (config.ScanKey.Length < 16 || config.ScanKey == "CHANGE_ME")
            {
                throw new InvalidOperationException("scan_key must have at least 16 characters.");
            }
            if (config.ListenPort is < 1 or > 65535)
            {
                throw new InvalidOperationException("listen_port is invalid.");
            }
            foreach (var network in config.AllowedNetworks)
            {
                if (!System.Net.IPNetwork.TryParse(network, out _))
                {
                    throw new InvalidOperationException($"allowed_networks: \"{network}\" is not a network in CIDR notation.");
                }
            }
        }
    }

    internal static void PrintHelp()
    {
        // The raw string literal removes the indentation of its closing quotes from every line, so
        // the help text prints flush left.
        Console.WriteLine("""
            agent.exe [--config PATH] [--dry-run]   collect and write to NetBox (mode "netbox" or "both")
            agent.exe [--config PATH] --serve       serve the inventory to the NetBox Synchronizer (mode "listen" or "both")
            agent.exe [--config PATH] --print       print the collected inventory as JSON
            agent.exe --version | --help
            """);
    }
}
