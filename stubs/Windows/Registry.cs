// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey, RegistryValueKind):
// each key is a folder under $WINDOWS_STUB_ROOT/registry/<hive>/<key path>, each value a file
// "<name>.value" holding its text (only string values are kept). Only the members the service calls.
using System;
using System.IO;
using System.Linq;
using Windows.Stubs;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        None = -1, Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11,
    }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string m_relative;   // path below the stub's registry folder
        private readonly bool m_writable;

        internal RegistryKey(string relative, bool writable)
        {
            m_relative = relative;
            m_writable = writable;
        }

        public string Name => m_relative.Replace('/', '\\');

        private string Folder => Path.Combine(StubRoot.Path, "registry", m_relative);

        private static string Clean(string subkey) =>
            string.Join('/', subkey.Split('\\', '/').Where(p => p.Length > 0));

        /// <summary>Null when the key does not exist, as on Windows.</summary>
        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            string relative = m_relative + "/" + Clean(name);
            return Directory.Exists(Path.Combine(StubRoot.Path, "registry", relative)) ? new RegistryKey(relative, writable) : null;
        }

        /// <summary>Opens the key, creating it (and its parents) if missing.</summary>
        public RegistryKey CreateSubKey(string subkey, bool writable)
        {
            RegistryKey key = new RegistryKey(m_relative + "/" + Clean(subkey), writable);
            Directory.CreateDirectory(key.Folder);
            return key;
        }

        private string ValueFile(string? name) =>
            Path.Combine(Folder, (string.IsNullOrEmpty(name) ? "(Default)" : name) + ".value");

        public object? GetValue(string? name, object? defaultValue)
        {
            string file = ValueFile(name);
            return File.Exists(file) ? File.ReadAllText(file) : defaultValue;
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            if (!m_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            ArgumentNullException.ThrowIfNull(value);
            Directory.CreateDirectory(Folder);
            string file = ValueFile(name);
            string temp = file + ".tmp";
            File.WriteAllText(temp, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            File.Move(temp, file, true);
        }

        public void Dispose() { }

        public override string ToString() => Name;
    }
}
