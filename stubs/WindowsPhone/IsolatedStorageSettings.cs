// Stand-in for the phone's IsolatedStorageSettings: the app's key/value settings, kept as text in
// a file of the real isolated storage store, so they are there again on the next launch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string fileName = "__ApplicationSettings";
        static IsolatedStorageSettings applicationSettings;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                    applicationSettings = new IsolatedStorageSettings();
                return applicationSettings;
            }
        }

        IsolatedStorageSettings()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(fileName))
                    return;
                using (StreamReader reader = new StreamReader(store.OpenFile(fileName, FileMode.Open)))
                    foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd()))
                        values.Add(pair.Key, pair.Value);
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object found;
            if (values.TryGetValue(key, out found) && found is T)
            {
                value = (T)found;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Unlike the phone's class, which keeps each value's type, this one stores every value as
        /// text, so after a reload TryGetValue returns false for any type but string.
        /// </summary>
        public void Save()
        {
            Dictionary<string, string> text = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> pair in values)
                text.Add(pair.Key, Convert.ToString(pair.Value));
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter writer = new StreamWriter(store.CreateFile(fileName)))
                writer.Write(JsonSerializer.Serialize(text));
        }
    }
}
