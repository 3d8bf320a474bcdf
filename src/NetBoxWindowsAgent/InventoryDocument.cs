/*
 * Turns a HardwareInfo snapshot into the flat keyed dictionary that InventoryServer serializes and
 * encrypts. Build adds fixed ok and source fields, the agent version and a UTC timestamp, then
 * copies each snapshot property under its wire name.
 */
namespace NetBoxWindowsAgent;

// Dokument inventory v1.

internal static class InventoryDocument
{
    /// <summary>
    /// collected_at is taken when Build runs in the round-trip "O" format, so a document served
    /// from InventoryServer's cache keeps the time it was collected, not the time it was served.
    /// </summary>
    public static Dictionary<string, object?> Build(HardwareInfo hw) => new()
    {
        ["ok"] = true,
        ["source"] = "agent",
        ["agent_version"] = AgentConfig.Version,
        ["collected_at"] = DateTimeOffset.UtcNow.ToString("O"),
        ["name"] = hw.Hostname,
        ["domain"] = hw.Domain,
        ["part_of_domain"] = hw.PartOfDomain,
        ["manufacturer"] = hw.Manufacturer,
        ["model"] = hw.Model,
        ["product_name"] = hw.ProductName,
        ["product_version"] = hw.ProductVersion,
        ["serial"] = hw.Serial,
        ["uuid"] = hw.Uuid,
        ["bios_version"] = hw.BiosVersion,
        ["chassis"] = hw.Chassis,
        ["user"] = hw.User,
        ["memory"] = hw.MemoryBytes,
        ["cpu"] = hw.Processor,
        ["cores"] = hw.Cores,
        ["os"] = hw.WindowsCaption,
        ["os_version"] = hw.WindowsVersion,
        ["os_build"] = hw.WindowsBuild,
        ["os_display_version"] = hw.WindowsDisplayVersion,
        ["os_architecture"] = hw.Architecture,
        ["installed"] = hw.Installed,
        ["last_boot"] = hw.LastBoot,
        ["nics"] = hw.Nics,
        ["disks"] = hw.Disks,
        ["memory_modules"] = hw.MemoryModules,
        ["software"] = hw.Software
    };
}
