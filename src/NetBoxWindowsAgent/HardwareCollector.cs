/*
 * Gathers one snapshot of a Windows machine's hardware, operating system, network and installed
 * software, mostly through WMI queries and partly from the registry, and returns it as a
 * HardwareInfo. Collect runs each query through the lazy Query helper, then turns the raw WMI
 * properties into strings, numbers and string lists with Text, Number and Strings. Those helpers
 * return "", 0 or an empty list for missing values rather than null. CollectNics joins two WMI
 * classes on InterfaceIndex, and CollectSoftware reads the Uninstall keys of both registry views.
 */
using System.Management;
using Microsoft.Win32;

namespace NetBoxWindowsAgent;

internal static class HardwareCollector
{
    /// <summary>
    /// First throws if a class returns no instance, so the computer system, product, BIOS and
    /// operating system queries must each yield a row. The enclosure is optional and only yields an
    /// empty chassis list.
    /// </summary>
    public static HardwareInfo Collect(bool collectSoftware = true, int maxSoftwareEntries = 250)
    {
        var system = First("Win32_ComputerSystem",
            "Name", "Domain", "PartOfDomain", "Manufacturer", "Model", "TotalPhysicalMemory", "UserName");
        var product = First("Win32_ComputerSystemProduct", "UUID", "Name", "Version");
        var bios = First("Win32_BIOS", "SerialNumber", "SMBIOSBIOSVersion");
        var os = First("Win32_OperatingSystem",
            "Caption", "Version", "BuildNumber", "OSArchitecture", "InstallDate", "LastBootUpTime");
        var enclosure = FirstOrDefault("Win32_SystemEnclosure", "ChassisTypes");
        var processors = Query("Win32_Processor", "Name", "NumberOfCores").ToList();
        var disks = Query("Win32_DiskDrive", "DeviceID", "Model", "SerialNumber", "Size")
            .Select(x => new DiskInfo(Text(x, "DeviceID"), Text(x, "Model"), Text(x, "SerialNumber"), Number(x, "Size")))
            .ToList();
        // Adapters without a MAC address are dropped, and 169.254.x.x link-local IPv4 addresses
        // are removed from each adapter's list.
        var networks = Query("Win32_NetworkAdapterConfiguration", "Description", "MACAddress", "IPAddress")
            .Where(x => x["MACAddress"] != null)
            .Select(x => new NetworkInfo(Text(x, "Description"), Text(x, "MACAddress"),
                Strings(x, "IPAddress").Where(ip => !ip.StartsWith("169.254.")).ToList()))
            .ToList();
        // Falls back to DeviceLocator when BankLabel is blank, so each module still gets a slot
        // name.
        var memory = Query("Win32_PhysicalMemory", "BankLabel", "DeviceLocator", "Manufacturer",
                           "PartNumber", "SerialNumber", "Capacity")
            .Select(x => new MemoryInfo(
                string.IsNullOrWhiteSpace(Text(x, "BankLabel")) ? Text(x, "DeviceLocator") : Text(x, "BankLabel"),
                Text(x, "Manufacturer"), Text(x, "PartNumber"), Text(x, "SerialNumber"), Number(x, "Capacity")))
            .ToList();

        // The hostname comes from Environment rather than WMI. Cores sums NumberOfCores over every
        // processor socket, while Processor names only the first one.
        return new HardwareInfo
        {
            Hostname = Environment.MachineName,
            Domain = Text(system, "Domain"),
            PartOfDomain = system["PartOfDomain"] is bool part && part,
            Manufacturer = Text(system, "Manufacturer"),
            Model = Text(system, "Model"),
            ProductName = Text(product, "Name"),
            ProductVersion = Text(product, "Version"),
            Serial = Text(bios, "SerialNumber"),
            Uuid = Text(product, "UUID"),
            BiosVersion = Text(bios, "SMBIOSBIOSVersion"),
            Chassis = enclosure?["ChassisTypes"] is ushort[] chassis ? chassis.Select(t => (int)t).ToList() : [],
            User = Text(system, "UserName"),
            WindowsCaption = Text(os, "Caption"),
            WindowsVersion = Text(os, "Version"),
            WindowsBuild = Text(os, "BuildNumber"),
            WindowsDisplayVersion = RegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"),
            Architecture = Text(os, "OSArchitecture"),
            Installed = CimDate(Text(os, "InstallDate")),
            LastBoot = CimDate(Text(os, "LastBootUpTime")),
            Processor = processors.Count > 0 ? Text(processors[0], "Name") : "",
            Cores = processors.Sum(p => (int)Number(p, "NumberOfCores")),
            MemoryBytes = Number(system, "TotalPhysicalMemory"),
            Disks = disks,
            Networks = networks,
            Nics = CollectNics(),
            MemoryModules = memory,
            Software = collectSoftware ? CollectSoftware(maxSoftwareEntries) : [],
        };
    }

    /// <summary>
    /// Builds one entry per IP-enabled adapter configuration, enriched with the connection name and
    /// speed of the matching physical adapter when one exists.
    /// </summary>
    private static IReadOnlyList<NicInfo> CollectNics()
    {
        // GroupBy before ToDictionary keeps only the first adapter per InterfaceIndex, so a
        // repeated index cannot throw a duplicate-key error.
        var adapters = Query("Win32_NetworkAdapter", "InterfaceIndex", "PhysicalAdapter", "NetConnectionID", "Speed")
            .Where(x => x["PhysicalAdapter"] is bool physical && physical)
            .GroupBy(x => Number(x, "InterfaceIndex"))
            .ToDictionary(g => g.Key, g => g.First());
        var list = new List<NicInfo>();
        foreach (var configuration in Query("Win32_NetworkAdapterConfiguration",
            "IPEnabled", "InterfaceIndex", "Description", "MACAddress", "IPAddress", "IPSubnet", "DefaultIPGateway", "DHCPEnabled"))
        {
            if (configuration["IPEnabled"] is not bool enabled || !enabled)
            {
                continue;
            }
            // A configuration with no physical match keeps adapter null, which yields an empty
            // connection name, physical false and speed 0.
            adapters.TryGetValue(Number(configuration, "InterfaceIndex"), out var adapter);
            list.Add(new NicInfo(
                adapter == null ? "" : Text(adapter, "NetConnectionID"),
                Text(configuration, "Description"),
                Text(configuration, "MACAddress"),
                Strings(configuration, "IPAddress"),
                Strings(configuration, "IPSubnet"),
                Strings(configuration, "DefaultIPGateway"),
                configuration["DHCPEnabled"] is bool dhcp && dhcp,
                adapter != null,
                adapter == null ? 0 : Number(adapter, "Speed")));
        }
        return list;
    }

    /// <summary>
    /// Entries are keyed by name plus a NUL separator plus version, compared case-insensitively.
    /// The 64-bit view is read first, so its publisher wins over a 32-bit duplicate.
    /// </summary>
    private static IReadOnlyList<SoftwareInfo> CollectSoftware(int maximum)
    {
        var items = new Dictionary<string, SoftwareInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall == null)
            {
                continue;
            }
            foreach (var subName in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(subName);
                var name = Convert.ToString(key?.GetValue("DisplayName"))?.Trim();
                // Entries without a display name, or marked as system components, are not
                // reported.
                if (string.IsNullOrWhiteSpace(name) || Convert.ToInt32(key?.GetValue("SystemComponent", 0)) == 1)
                {
                    continue;
                }
                var version = Convert.ToString(key?.GetValue("DisplayVersion"))?.Trim() ?? "";
                var publisher = Convert.ToString(key?.GetValue("Publisher"))?.Trim() ?? "";
                items.TryAdd(name + "\0" + version, new SoftwareInfo(name, version, publisher));
            }
        }
        // Sorts by name and then caps the count. For example, maximum 2000 becomes 1000 and -5
        // becomes 0.
        return items.Values
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(maximum, 0, 1000))
            .ToList();
    }

    /// <summary>
    /// Always reads the 64-bit registry view. A missing key or value gives "".
    /// </summary>
    private static string RegistryString(string key, string value)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var item = root.OpenSubKey(key);
        return Convert.ToString(item?.GetValue(value))?.Trim() ?? "";
    }

    /// <summary>
    /// Reformats the first 14 characters of a CIM datetime, in the form yyyyMMddHHmmss, as
    /// yyyy-MM-ddTHH:mm:ss. The fractional seconds and UTC offset that follow are dropped, and
    /// shorter input gives "".
    /// </summary>
    private static string CimDate(string value) => value.Length >= 14
        ? $"{value[..4]}-{value[4..6]}-{value[6..8]}T{value[8..10]}:{value[10..12]}:{value[12..14]}"
        : "";

    private static ManagementBaseObject First(string cls, params string[] fields) => Query(cls, fields).First();

    private static ManagementBaseObject? FirstOrDefault(string cls, params string[] fields) => Query(cls, fields).FirstOrDefault();

    /// <summary>
    /// This runs lazily, and the searcher and its results are disposed when enumeration ends or is
    /// abandoned, for example after First.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Query(string cls, params string[] fields)
    {
        using var searcher = new ManagementObjectSearcher("SELECT " + string.Join(',', fields) + " FROM " + cls);
        using var results = searcher.Get();
        foreach (ManagementBaseObject item in results)
        {
            yield return item;
        }
    }

    private static string Text(ManagementBaseObject item, string key) => Convert.ToString(item[key])?.Trim() ?? "";
    /// <summary>
    /// Any value that does not parse as an unsigned integer, including null or a negative number,
    /// becomes 0.
    /// </summary>
    private static ulong Number(ManagementBaseObject item, string key) => ulong.TryParse(Convert.ToString(item[key]), out var v) ? v : 0;
    /// <summary>
    /// Non-array values count as empty, and blank elements are removed.
    /// </summary>
    private static List<string> Strings(ManagementBaseObject item, string key) =>
        (item[key] as string[] ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
}
