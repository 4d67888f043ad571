// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the program only off
// Windows, where the registry is missing. A key is a folder below registry/ beside the program
// (registry/HKEY_LOCAL_MACHINE/SOFTWARE/...), a value is a file holding its text.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(AppContext.BaseDirectory, "registry", "HKEY_LOCAL_MACHINE"));
}

internal sealed class RegistryKey(string path) : IDisposable
{
    /// <summary>
    /// A key that is not there is null, as in the registry.
    /// </summary>
    public RegistryKey? OpenSubKey(string name)
    {
        string subKeyPath = Path.Combine([path, .. name.Split('\\')]);
        return Directory.Exists(subKeyPath) ? new RegistryKey(subKeyPath) : null;
    }

    public object? GetValue(string name)
    {
        string valuePath = Path.Combine(path, name);
        return File.Exists(valuePath) ? File.ReadAllText(valuePath).TrimEnd('\r', '\n') : null;
    }

    public void Dispose()
    {
    }
}
