// Stand-in for the phone's registry (BRARIBEX.Shell.Registry): DWORD and string values held in a
// thread-safe in-memory store, sub keys and value names compared without case as the registry does.
namespace BRARIBEX.Shell.Registry
{
    using System;
    using System.Collections.Concurrent;
    using System.Text;

    /// <summary>
    /// Hands out the one registry of the device.
    /// </summary>
    public class RegManager
    {
        private static readonly RegManager s_Instance = new RegManager();

        public static RegManager GetInstance()
        {
            return s_Instance;
        }

        public BRARIBEXRegistry Registry { get; } = new BRARIBEXRegistry();
    }

    /// <summary>
    /// Reads and writes registry values; a value is a uint (DWORD) or a string.
    /// </summary>
    public class BRARIBEXRegistry
    {
        public enum E_HKEY
        {
            HKEY_LOCAL_MACHINE,
        }

        /// <summary>
        /// The values, keyed by "hkey\subKey\valueName".
        /// </summary>
        internal static readonly ConcurrentDictionary<string, object> s_Values =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false when the value is missing or is not a DWORD.
        /// </summary>
        public bool RegistryGetDWORD(E_HKEY hkey, string subKey, string valueName, out uint value)
        {
            object stored;
            bool found = s_Values.TryGetValue(Path(hkey, subKey, valueName), out stored) && stored is uint;
            value = found ? (uint)stored : 0;
            return found;
        }

        /// <summary>
        /// Returns false when the value is missing or is not a string.
        /// </summary>
        public bool RegistryGetString(E_HKEY hkey, string subKey, string valueName, out StringBuilder value)
        {
            object stored;
            bool found = s_Values.TryGetValue(Path(hkey, subKey, valueName), out stored) && stored is string;
            value = found ? new StringBuilder((string)stored) : null;
            return found;
        }

        public bool RegistrySetDWORD(E_HKEY hkey, string subKey, string valueName, uint value)
        {
            s_Values[Path(hkey, subKey, valueName)] = value;
            return true;
        }

        public bool RegistrySetString(E_HKEY hkey, string subKey, string valueName, string value)
        {
            s_Values[Path(hkey, subKey, valueName)] = value;
            return true;
        }

        private static string Path(E_HKEY hkey, string subKey, string valueName)
        {
            return hkey + "\\" + subKey + "\\" + valueName;
        }
    }
}
