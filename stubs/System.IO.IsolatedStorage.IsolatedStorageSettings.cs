// Stand-in for the phone's application settings (System.IO.IsolatedStorage.IsolatedStorageSettings): a dictionary
// kept as JSON, each value with its type, in the file ApplicationSettings.json in the local folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly string path;

        private IsolatedStorageSettings(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                foreach (KeyValuePair<string, JsonNode> entry in JsonNode.Parse(File.ReadAllText(path)).AsObject())
                {
                    Type type = entry.Value["type"] == null ? null : Type.GetType((string)entry.Value["type"]);
                    values[entry.Key] = type == null ? null : entry.Value["value"].Deserialize(type);
                }
            }
        }

        /// <summary>The application's settings, read from the local folder on first use.</summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (typeof(IsolatedStorageSettings))
                {
                    if (applicationSettings == null)
                    {
                        applicationSettings = new IsolatedStorageSettings(
                            Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ApplicationSettings.json"));
                    }
                    return applicationSettings;
                }
            }
        }

        public object this[string key]
        {
            get { lock (values) { return values[key]; } }
            set { lock (values) { values[key] = value; } }
        }

        public ICollection<string> Keys
        {
            get { lock (values) { return new List<string>(values.Keys); } }
        }

        public int Count
        {
            get { lock (values) { return values.Count; } }
        }

        public void Add(string key, object value)
        {
            lock (values)
            {
                values.Add(key, value);
            }
        }

        public bool Contains(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (values)
            {
                return values.Remove(key);
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (values)
            {
                object stored;
                if (values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T)stored;
                    return true;
                }
                value = default(T);
                return false;
            }
        }

        /// <summary>
        /// In this stub the file is written only by this call, whereas the phone also saves the
        /// application settings when the app exits.
        /// </summary>
        public void Save()
        {
            var stored = new JsonObject();
            lock (values)
            {
                foreach (KeyValuePair<string, object> entry in values)
                {
                    stored[entry.Key] = new JsonObject
                    {
                        ["type"] = entry.Value == null ? null : entry.Value.GetType().AssemblyQualifiedName,
                        ["value"] = entry.Value == null ? null : JsonSerializer.SerializeToNode(entry.Value, entry.Value.GetType()),
                    };
                }
            }
            File.WriteAllText(path, stored.ToJsonString());
        }
    }
}
