using System.Globalization;
using System.Numerics;
using System.Net;
using System.Text.RegularExpressions;

namespace NetBoxWindowsAgent;

/// <summary>
/// Writes one collected machine to NetBox. Each object is looked up first; references are created
/// when absent and never updated, the device and what hangs on it are created or updated. A dry
/// run makes the same look-ups, writes nothing, and gives id 0 to what does not exist yet.
/// </summary>
internal sealed class SyncService(NetBoxClient client, AgentConfig config)
{
    public async Task<(int Device, int Asset)> Sync(HardwareInfo hardware, bool dryRun)
    {
        int? region = string.IsNullOrWhiteSpace(config.Region) ? null
            : await Reference("dcim/regions/", config.Region, new { name = config.Region, slug = Slug(config.Region) });
        var site = await Reference("dcim/sites/", config.Site,
            new { name = config.Site, slug = Slug(config.Site), status = "active", region });
        int? location = string.IsNullOrWhiteSpace(config.Location) ? null
            : await Save(false, "dcim/locations/", new { name = config.Location, slug = Slug(config.Location), site },
                ("name", config.Location), ("site_id", site));
        var manufacturer = await Reference("dcim/manufacturers/", hardware.Manufacturer,
            new { name = hardware.Manufacturer, slug = Slug(hardware.Manufacturer) });
        var deviceType = await Save(false, "dcim/device-types/",
            new { manufacturer, model = hardware.Model, slug = Slug(hardware.Model) },
            ("manufacturer_id", manufacturer), ("model", hardware.Model));
        var role = await Reference("dcim/device-roles/", config.DeviceRole,
            new { name = config.DeviceRole, slug = Slug(config.DeviceRole), color = "9e9e9e" });
        var tags = new List<int>();
        foreach (var tag in config.Tags)
        {
            tags.Add(await Reference("extras/tags/", tag, new { name = tag, slug = Slug(tag) }));
        }

        // A machine without a serial is found by its name.
        var device = await Save(true, "dcim/devices/",
            new
            {
                name = hardware.Hostname, device_type = deviceType, role, site, location, serial = hardware.Serial,
                status = "active", tags, custom_fields = config.CustomFields
            },
            hardware.Serial.Length > 0 ? ("serial", hardware.Serial) : ("name", hardware.Hostname));
        var asset = await Save(true, "plugins/inventory/assets/",
            new { name = hardware.Hostname, serial = hardware.Serial, status = "used", device_type = deviceType, device },
            ("serial", hardware.Serial));

        if (config.CreateInterfaces)
        {
            foreach (var nic in hardware.Nics)
            {
                var name = nic.Name.Length > 0 ? nic.Name : nic.Description;
                var id = await Save(true, "dcim/interfaces/",
                    new { device, name, type = "other", mac_address = nic.Mac, description = nic.Description },
                    ("device_id", device), ("name", name));
                for (var i = 0; i < nic.Ips.Count; i++)
                {
                    var address = $"{nic.Ips[i]}/{PrefixLength(nic.Ips[i], nic.Subnets.ElementAtOrDefault(i))}";
                    await Save(true, "ipam/ip-addresses/",
                        new
                        {
                            address, status = nic.Dhcp ? "dhcp" : "active",
                            assigned_object_type = "dcim.interface", assigned_object_id = id
                        },
                        ("address", address));
                }
            }
        }

        if (config.CreateHardwareModules)
        {
            await Item(device, "CPU", hardware.Processor, "", $"{hardware.Cores} cores");
            foreach (var disk in hardware.Disks)
            {
                await Item(device, disk.DeviceId, disk.Model, disk.Serial, Size(disk.SizeBytes));
            }
            foreach (var module in hardware.MemoryModules)
            {
                await Item(device, module.Bank, module.PartNumber, module.Serial, $"{module.Manufacturer}, {Size(module.SizeBytes)}");
            }
        }

        return (device, asset);

        Task<int> Reference(string collection, string name, object body) => Save(false, collection, body, ("name", name));

        Task<int> Item(int device, string name, string partId, string serial, string description)
            => Save(true, "dcim/inventory-items/", new { device, name, part_id = partId, serial, description },
                ("device_id", device), ("name", name));

        // Looks the object up by the filters; the first match is updated when update is set, and
        // none is created.
        async Task<int> Save(bool update, string collection, object body, params (string Key, object Value)[] filters)
        {
            var found = await client.List(collection, filters.ToDictionary(filter => filter.Key, filter => filter.Value));
            if (found.Count == 0)
            {
                return dryRun ? 0 : await client.Create(collection, body);
            }
            var id = found[0].GetProperty("id").GetInt32();
            if (update && !dryRun)
            {
                await client.Update(collection, id, body);
            }
            return id;
        }
    }

    /// <summary>
    /// Slug rule: lower case, each run of characters other than a-z and 0-9 made one "-", trimmed
    /// of "-".
    /// </summary>
    private static string Slug(string name) => Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    /// <summary>
    /// An IPv4 subnet is a mask whose one bits are counted; IPv6 gives the length itself. An address
    /// without a subnet is a host address.
    /// </summary>
    private static string PrefixLength(string ip, string? subnet) => subnet switch
    {
        null => ip.Contains(':') ? "128" : "32",
        _ when subnet.Contains('.') => IPAddress.Parse(subnet).GetAddressBytes().Sum(b => BitOperations.PopCount(b)).ToString(),
        _ => subnet
    };

    private static string Size(ulong bytes) => (bytes / 1073741824.0).ToString("0.#", CultureInfo.InvariantCulture) + " GiB";
}
