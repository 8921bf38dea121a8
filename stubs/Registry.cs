// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the tests only: the
// current user's keys and values are kept in memory for the life of the test process.
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey CurrentUser { get; } = new();
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string name, bool writable) => _subKeys.GetValueOrDefault(name);

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        if (!_subKeys.TryGetValue(name, out var key))
        {
            key = new RegistryKey();
            _subKeys[name] = key;
        }
        return key;
    }

    public object? GetValue(string name) => _values.GetValueOrDefault(name);

    public void SetValue(string name, object value) => _values[name] = value;

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_values.Remove(name) && throwOnMissingValue)
        {
            throw new ArgumentException("No value exists with that name.", nameof(name));
        }
    }

    public void Dispose()
    {
    }
}
