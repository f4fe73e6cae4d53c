// Stand-in for the phone's application settings (System.IO.IsolatedStorage.IsolatedStorageSettings):
// the values live as JSON in a file of the application's isolated storage, so a later process
// reads back what an earlier one set.
namespace System.IO.IsolatedStorage
{
    using System.Collections.Generic;
    using System.Text.Json;

    public sealed class IsolatedStorageSettings
    {
        private const string SETTINGS_FILE = "__ApplicationSettings";

        private static readonly object s_FileLock = new object();

        private readonly Dictionary<string, JsonElement> m_Values;

        private IsolatedStorageSettings(Dictionary<string, JsonElement> values)
        {
            m_Values = values;
        }

        /// <summary>
        /// The settings as the application's isolated storage holds them now.
        /// </summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (s_FileLock)
                {
                    IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                    if (!store.FileExists(SETTINGS_FILE))
                    {
                        return new IsolatedStorageSettings(new Dictionary<string, JsonElement>());
                    }
                    using (IsolatedStorageFileStream stream = store.OpenFile(SETTINGS_FILE, FileMode.Open))
                    {
                        return new IsolatedStorageSettings(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream));
                    }
                }
            }
        }

        /// <summary>
        /// Sets the value and writes all the settings to isolated storage.
        /// </summary>
        public object this[string key]
        {
            set
            {
                lock (s_FileLock)
                {
                    m_Values[key] = JsonSerializer.SerializeToElement(value);
                    IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                    using (IsolatedStorageFileStream stream = store.OpenFile(SETTINGS_FILE, FileMode.Create))
                    {
                        JsonSerializer.Serialize(stream, m_Values);
                    }
                }
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            JsonElement element;
            if (m_Values.TryGetValue(key, out element))
            {
                value = element.Deserialize<T>();
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
