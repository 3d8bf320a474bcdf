/*
 * Defines the hardware, OS, network and software snapshot that a collector fills and
 * InventoryDocument turns into the inventory document. The small records carry JsonPropertyName
 * attributes, so each nested list is written with its own snake_case keys. HardwareInfo itself
 * carries none and is mapped key by key in InventoryDocument.Build. Its init-only properties
 * default to "" or empty arrays, so a property the collector leaves unset comes out as "" or []
 * rather than null.
 */
using System.Text.Json.Serialization;

namespace NetBoxWindowsAgent;

/// <summary>
/// SizeBytes is written under the key "size", so the JSON name carries no unit.
/// </summary>
internal sealed record DiskInfo(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("serial")] string Serial,
    [property: JsonPropertyName("size")] ulong SizeBytes);

/// <summary>
/// Per-adapter description, MAC and address list, without the subnet, gateway and link data that
/// NicInfo carries.
/// </summary>
internal sealed record NetworkInfo(
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("mac")] string Mac,
    [property: JsonPropertyName("ips")] IReadOnlyList<string> Ips);

/// <summary>
/// One IP-enabled adapter configuration. Name is the connection name of its physical adapter, ""
/// when there is none; the speed is in bits per second.
/// </summary>
internal sealed record NicInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("mac")] string Mac,
    [property: JsonPropertyName("ips")] IReadOnlyList<string> Ips,
    [property: JsonPropertyName("subnets")] IReadOnlyList<string> Subnets,
    [property: JsonPropertyName("gateways")] IReadOnlyList<string> Gateways,
    [property: JsonPropertyName("dhcp")] bool Dhcp,
    [property: JsonPropertyName("physical")] bool Physical,
    [property: JsonPropertyName("speed")] ulong Speed);

/// <summary>
/// One memory module; the size is in bytes.
/// </summary>
internal sealed record MemoryInfo(
    [property: JsonPropertyName("bank")] string Bank,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("part_number")] string PartNumber,
    [property: JsonPropertyName("serial")] string Serial,
    [property: JsonPropertyName("size")] ulong SizeBytes);

/// <summary>
/// Name, version and publisher of one software entry, written as plain strings under matching keys.
/// </summary>
internal sealed record SoftwareInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("publisher")] string Publisher);

/// <summary>
/// The collector sets these values once through init accessors; after that the snapshot does not
/// change.
/// </summary>
internal sealed class HardwareInfo
{
    public string Hostname { get; init; } = "";
    public string Domain { get; init; } = "";
    public bool PartOfDomain { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string Serial { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string BiosVersion { get; init; } = "";
    /// <summary>
    /// A list of integers emitted unchanged as "chassis".
    /// </summary>
    public IReadOnlyList<int> Chassis { get; init; } = Array.Empty<int>();
    public string User { get; init; } = "";
    public int Cores { get; init; }
    public ulong MemoryBytes { get; init; }
    public string WindowsCaption { get; init; } = "";
    public string WindowsVersion { get; init; } = "";
    public string WindowsBuild { get; init; } = "";
    public string WindowsDisplayVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    /// <summary>
    /// Installed and LastBoot are strings and pass through Build without being parsed or
    /// reformatted.
    /// </summary>
    public string Installed { get; init; } = "";
    public string LastBoot { get; init; } = "";
    public string Processor { get; init; } = "";
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();
    public IReadOnlyList<NetworkInfo> Networks { get; init; } = Array.Empty<NetworkInfo>();
    public IReadOnlyList<NicInfo> Nics { get; init; } = Array.Empty<NicInfo>();
    public IReadOnlyList<MemoryInfo> MemoryModules { get; init; } = Array.Empty<MemoryInfo>();
    public IReadOnlyList<SoftwareInfo> Software { get; init; } = Array.Empty<SoftwareInfo>();
}
