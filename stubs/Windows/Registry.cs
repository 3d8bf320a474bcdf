// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), compiled into builds that are not
// on Windows. It reads HKEY_LOCAL_MACHINE from the "registry" part of the JSON description of one
// Windows machine that the WMI stand-in reads: under each view's name ("Registry64", "Registry32"),
// each key's full path maps to its values.
using System.Management;
using System.Text.Json;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private readonly JsonElement _view;
    /// <summary>
    /// The key's path with a leading backslash; "" for the base key.
    /// </summary>
    private readonly string _path;

    private RegistryKey(JsonElement view, string path)
    {
        _view = view;
        _path = path;
    }

    /// <summary>
    /// The file describes HKEY_LOCAL_MACHINE alone, so the hive is not read.
    /// </summary>
    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
        => new(WindowsMachine.Load("registry").GetProperty(view.ToString()), "");

    private IEnumerable<JsonProperty> Keys => _view.EnumerateObject();

    /// <summary>
    /// Null where no key of the view lies at or below the path.
    /// </summary>
    public RegistryKey? OpenSubKey(string name)
    {
        var path = _path + "\\" + name;
        return Keys.Any(key => ("\\" + key.Name).Equals(path, StringComparison.OrdinalIgnoreCase)
                || ("\\" + key.Name).StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(_view, path)
            : null;
    }

    public string[] GetSubKeyNames() => Keys
        .Where(key => ("\\" + key.Name).StartsWith(_path + "\\", StringComparison.OrdinalIgnoreCase))
        .Select(key => key.Name[_path.Length..].Split('\\')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public object? GetValue(string name) => GetValue(name, null);

    /// <summary>
    /// Numbers come back as int, as DWORD values do.
    /// </summary>
    public object? GetValue(string name, object? defaultValue)
    {
        var key = Keys.FirstOrDefault(key => ("\\" + key.Name).Equals(_path, StringComparison.OrdinalIgnoreCase));
        if (key.Value.ValueKind != JsonValueKind.Object || !key.Value.TryGetProperty(name, out var value))
        {
            return defaultValue;
        }
        return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
    }

    public void Dispose()
    {
    }
}
