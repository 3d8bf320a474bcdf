/*
 * Holds the agent's settings, read from JSON under snake_case names, with defaults for every key
 * the file leaves out. Mode picks the work: SyncsNetBox and Listens derive from it, and "both"
 * turns both on. InventoryServer reads ListenPort, ScanKey, AllowedNetworks and
 * InventoryCacheSeconds.
 */
using System.Text.Json.Serialization;

namespace NetBoxWindowsAgent;

internal sealed class AgentConfig
{
    /// <summary>
    /// Sent as agent_version in each inventory document and as version from /v1/info.
    /// </summary>
    public const string Version = "0.2.1";
    /// <summary>
    /// Reported as ipcVersion by /v1/info and printed in the listener's startup line.
    /// </summary>
    public const int ListenProtocol = 1;
    public const string ModeNetBox = "netbox";
    public const string ModeListen = "listen";
    public const string ModeBoth = "both";
    public const string DefaultDeviceRole = "windows-client";
    public const int DefaultListenPort = 8731;

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = ModeNetBox;

    [JsonPropertyName("netbox_url")]
    public string NetBoxUrl { get; set; } = "";

    [JsonPropertyName("api_token")]
    public string ApiToken { get; set; } = "";

    [JsonPropertyName("site")]
    public string Site { get; set; }

    [JsonPropertyName("location")]
    public string Location { get; set; }

    [JsonPropertyName("region")]
    public string Region { get; set; } = "";

    [JsonPropertyName("device_role")]
    public string DeviceRole { get; set; } = DefaultDeviceRole;

    [JsonPropertyName("verify_tls")]
    public bool VerifyTls { get; set; } = true;

    [JsonPropertyName("allow_insecure_tls")]
    public bool AllowInsecureTls { get; set; }

    [JsonPropertyName("timeout_seconds")]
    public int TimeoutSeconds { get; set; } = 30;

    [JsonPropertyName("collect_software")]
    public bool CollectSoftware { get; set; } = true;

    [JsonPropertyName("max_software_entries")]
    public int MaxSoftwareEntries { get; set; } = 250;

    [JsonPropertyName("create_hardware_modules")]
    public bool CreateHardwareModules { get; set; } = true;

    [JsonPropertyName("create_interfaces")]
    public bool CreateInterfaces { get; set; } = true;

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    [JsonPropertyName("custom_fields")]
    public Dictionary<string, string> CustomFields { get; set; } = new();

    [JsonPropertyName("listen_port")]
    public int ListenPort { get; set; } = DefaultListenPort;

    /// <summary>
    /// InventoryServer derives both its signing key and its encryption key from this one value.
    /// </summary>
    [JsonPropertyName("scan_key")]
    public string ScanKey { get; set; } = "";

    /// <summary>
    /// CIDR strings read by IPNetwork.Parse; an empty list lets any address in.
    /// </summary>
    [JsonPropertyName("allowed_networks")]
    public List<string> AllowedNetworks { get; set; } = [];

    /// <summary>
    /// Negative values count as 0 in InventoryServer, which then collects again on nearly every
    /// request.
    /// </summary>
    [JsonPropertyName("inventory_cache_seconds")]
    public int InventoryCacheSeconds { get; set; } = 300;

    /// <summary>
    /// The string comparison is exact and ordinal, so a mode such as "Listen" or "NETBOX" makes
    /// both this and Listens false.
    /// </summary>
    [JsonIgnore]
    public bool SyncsNetBox => Mode is ModeNetBox or ModeBoth;

    [JsonIgnore]
    public bool Listens => Mode is ModeListen or ModeBoth;
}
