// Stand-in for Windows' WMI (the System.Management package), compiled into builds that are not on
// Windows. It answers WQL queries of the form "SELECT a,b FROM Class" from the "wmi" part of a JSON
// description of one Windows machine: the file named by the environment variable WINDOWS_STUB, else
// windows.json beside the executable.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

internal sealed class ManagementObjectSearcher(string query) : IDisposable
{
    public ManagementObjectCollection Get() => [.. Instances()];

    /// <summary>
    /// Yields each instance of the queried class with only the selected properties; a class that
    /// the file lacks yields none.
    /// </summary>
    private IEnumerable<ManagementBaseObject> Instances()
    {
        var match = Regex.Match(query, @"^SELECT (.+) FROM (\w+)$", RegexOptions.IgnoreCase);
        var fields = match.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
        if (!WindowsMachine.Load("wmi").TryGetProperty(match.Groups[2].Value, out var instances))
        {
            yield break;
        }
        foreach (var instance in instances.EnumerateArray())
        {
            yield return new ManagementBaseObject(fields.ToDictionary(field => field,
                field => instance.TryGetProperty(field, out var value) ? Value(value) : null,
                StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Strings stay strings, numbers are UInt64, arrays of strings string[] and arrays of numbers
    /// ushort[], as WMI gives uint16[] properties such as ChassisTypes.
    /// </summary>
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.Number => value.GetUInt64(),
        JsonValueKind.Array when value.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String) =>
            value.EnumerateArray().Select(x => x.GetString()!).ToArray(),
        JsonValueKind.Array => value.EnumerateArray().Select(x => x.GetUInt16()).ToArray(),
        _ => null,
    };

    public void Dispose()
    {
    }
}

internal sealed class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
{
    public void Dispose()
    {
    }
}

internal sealed class ManagementBaseObject(IReadOnlyDictionary<string, object?> properties)
{
    public object? this[string propertyName] => properties.GetValueOrDefault(propertyName);
}

internal static class WindowsMachine
{
    /// <summary>
    /// One part of the machine file, "wmi" or "registry", read anew on each call.
    /// </summary>
    public static JsonElement Load(string part)
    {
        var path = Environment.GetEnvironmentVariable("WINDOWS_STUB") is { Length: > 0 } file
            ? file
            : Path.Combine(AppContext.BaseDirectory, "windows.json");
        return JsonElement.Parse(File.ReadAllText(path)).GetProperty(part);
    }
}
