// Stands in for Unity's PlayerPrefs, JsonUtility, TextAsset and Resources (UnityEngine). PlayerPrefs persist
// to a JSON file under Application.persistentDataPath; JsonUtility hands on to Newtonsoft.Json with Unity's
// field rules; Resources reads the project's Assets/Resources folder from disk (AudioClips from .wav files; an asset's
// reference to another asset is written as its Resources path).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static string _loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                string path = FilePath;
                if (_values == null || _loadedFrom != path)
                {
                    _loadedFrom = path;
                    _values = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                }
                return _values;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Only this call writes the file, so changes made without a later Save are lost when the
        /// program ends; Unity also writes its preferences to disk by itself when the application
        /// quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));

        /// <summary>Drops what is held in memory, so the next read comes from the file (a new run of the player).</summary>
        public static void Reload() => _values = null;
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            // A ScriptableObject type is created and filled here, whereas Unity's FromJson throws
            // for types derived from UnityEngine.Object and wants FromJsonOverwrite instead.
            object obj = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }

        // A Resources asset: a field holding another Unity object is written as that object's Resources path
        // (the plain stand-in of the GUID by which Unity's asset files reference other assets).
        static readonly JsonSerializerSettings AssetSettings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver { AssetPaths = true },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        internal static object FromAsset(string json, Type type)
        {
            object obj = ScriptableObject.CreateInstance(type);
            JsonConvert.PopulateObject(json, obj, AssetSettings);
            return obj;
        }

        sealed class AssetPath : JsonConverter
        {
            public override bool CanConvert(Type objectType) => true;
            public override bool CanWrite => false;
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value is string path ? Resources.Load(path, objectType) : null;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        // Unity serialises public fields and [SerializeField] private fields, never properties, nor [NonSerialized]
        // fields, nor references to other Unity objects.
        sealed class UnityContractResolver : DefaultContractResolver
        {
            public bool AssetPaths;

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                // No [Serializable] check is made on field types, and Newtonsoft writes
                // dictionaries it knows how to handle, so fields that Unity's serializer skips can
                // be written and read here.
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly
                            && (AssetPaths || !typeof(Object).IsAssignableFrom(f.FieldType)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                            members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                if (AssetPaths && typeof(Object).IsAssignableFrom(property.PropertyType)) property.Converter = new AssetPath();
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (objectType.IsValueType || objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    contract.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        internal TextAsset(byte[] bytes) { _bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
    }

    public static class Resources
    {
        static List<string> _roots;

        /// <summary>The project's Assets/Resources folder (UNITY_PROJECT_ROOT names the project; else the first
        /// folder up from here, or from the program, that holds MimeLin.slnx).</summary>
        static List<string> Roots
        {
            get
            {
                if (_roots != null) return _roots;
                string project = Environment.GetEnvironmentVariable("UNITY_PROJECT_ROOT");
                if (string.IsNullOrEmpty(project)) project = FindProject(Directory.GetCurrentDirectory()) ?? FindProject(AppContext.BaseDirectory);
                _roots = project == null ? new List<string>()
                    : new List<string> { Path.Combine(project, "Assets", "Resources") };
                return _roots;
            }
        }

        static string FindProject(string from)
        {
            for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "MimeLin.slnx"))) return dir.FullName;
            return null;
        }

        static string Find(string path, params string[] extensions)
        {
            foreach (string root in Roots)
                foreach (string extension in extensions)
                {
                    string file = Path.Combine(root, path + extension);
                    if (File.Exists(file)) return file;
                }
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        /// <summary>
        /// Each call reads the file again and returns a new object, whereas Unity returns the same
        /// loaded object for the same asset, so a change made to one loaded asset is not seen
        /// through another load here.
        /// </summary>
        public static Object Load(string path, Type type)
        {
            if (type == typeof(TextAsset))
            {
                string file = Find(path, ".json", ".txt", ".bytes");
                return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                string file = Find(path, ".asset.json", ".json");
                if (file == null) return null;
                var asset = (Object)JsonUtility.FromAsset(File.ReadAllText(file), type);
                asset.name = Path.GetFileName(path);
                return asset;
            }
            if (type == typeof(AudioClip))
            {
                string file = Find(path, ".wav");
                return file == null ? null : ReadWave(File.ReadAllBytes(file), Path.GetFileName(path));
            }
            // Any other type, such as textures, sprites or prefabs, gives null here, unlike Unity,
            // which loads them.
            return null;
        }

        // A RIFF WAVE file of 16-bit PCM samples.
        static AudioClip ReadWave(byte[] bytes, string name)
        {
            int channels = 1, frequency = 44100;
            for (int at = 12; at + 8 <= bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4))
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    frequency = BitConverter.ToInt32(bytes, at + 12);
                }
                else if (id == "data")
                {
                    var data = new float[Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8) / 2];
                    // The sample width given in the fmt chunk is not checked, so any data is read
                    // as 16-bit samples.
                    for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(bytes, at + 8 + 2 * i) / 32768f;
                    AudioClip clip = AudioClip.Create(name, data.Length / channels, channels, frequency, false);
                    clip.SetData(data, 0);
                    return clip;
                }
            }
            return null;
        }

        /// <summary>A built-in Font (Unity's LegacyRuntime.ttf) by its name; no other built-in resource.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
        /// <summary>
        /// Does nothing here; Unity's UnloadAsset frees the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object asset) { }
    }
}
