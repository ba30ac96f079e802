// Stand-in for Unity's stored data: PlayerPrefs kept in a file, Resources read from
// <dataPath>/Resources (views are JSON .prefab files), TextAsset, asset bundles and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Kept as JSON in persistentDataPath/PlayerPrefs.json, written at every change, so the next
    /// launch sees this one's values.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_LoadedFrom;

        static string filePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        static Dictionary<string, string> values
        {
            get
            {
                string path = filePath;
                if (s_Values == null || s_LoadedFrom != path)
                {
                    s_LoadedFrom = path;
                    s_Values = File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                        : new Dictionary<string, string>();
                }
                return s_Values;
            }
        }

        static void Set(string key, string value)
        {
            values[key] = value;
            Save();
        }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(filePath, JsonSerializer.Serialize(values));
        }

        public static bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            if (values.Remove(key))
            {
                Save();
            }
        }

        public static void SetInt(string key, int value)
        {
            Set(key, "i:" + value);
        }

        public static void SetString(string key, string value)
        {
            Set(key, "s:" + value);
        }

        static string Get(string key, string type)
        {
            string value;
            if (values.TryGetValue(key, out value) && value.StartsWith(type))
            {
                return value.Substring(type.Length);
            }
            return null;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            string value = Get(key, "i:");
            return value == null ? defaultValue : int.Parse(value);
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Get(key, "s:") ?? defaultValue;
        }
    }

    public class TextAsset : Object
    {
        byte[] m_Bytes;

        internal TextAsset(string name, byte[] bytes)
        {
            this.name = name;
            m_Bytes = bytes;
        }

        public byte[] bytes
        {
            get { return m_Bytes; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(m_Bytes); }
        }
    }

    public static class Resources
    {
        static string root
        {
            get { return Path.Combine(Application.dataPath, "Resources"); }
        }

        /// <summary>
        /// A .prefab file gives a GameObject; any other file a TextAsset; no file gives null.
        /// </summary>
        public static Object Load(string path)
        {
            string dir = Path.GetDirectoryName(Path.Combine(root, path));
            string name = Path.GetFileName(path);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string[] files = Directory.GetFiles(dir, name + ".*");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                if (Path.GetFileNameWithoutExtension(file) == name)
                {
                    return LoadFile(file);
                }
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object
        {
            // This stub loads the first file with that name and casts it, so a name shared with a
            // file of another type can give null. Unity's Load<T> instead searches for an asset of
            // type T under that name.
            return Load(path) as T;
        }

        /// <summary>Every asset of type T in the folder and its subfolders.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> result = new List<T>();
            string dir = Path.Combine(root, path);
            if (Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    T asset = LoadFile(file) as T;
                    if (asset != null)
                    {
                        result.Add(asset);
                    }
                }
            }
            return result.ToArray();
        }

        static Object LoadFile(string file)
        {
            if (file.EndsWith(".prefab"))
            {
                return Prefab.Read(File.ReadAllText(file));
            }
            return new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
        }
    }

    /// <summary>
    /// Reads a view: {"name": ..., "active": bool, "components": [{"type": "Text", "text": ...}],
    /// "children": [...]}. A component's other keys set its fields or properties of that name; a
    /// string given for an engine object (a sprite) makes a blank one of that name.
    /// </summary>
    static class Prefab
    {
        internal static GameObject Read(string json)
        {
            Host.s_BuildingAsset = true;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    return Build(doc.RootElement, null);
                }
            }
            finally
            {
                Host.s_BuildingAsset = false;
            }
        }

        static GameObject Build(JsonElement e, Transform parent)
        {
            GameObject go = new GameObject(e.GetProperty("name").GetString());
            JsonElement value;
            if (e.TryGetProperty("active", out value))
            {
                go.m_ActiveSelf = value.GetBoolean();
            }
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            if (e.TryGetProperty("components", out value))
            {
                foreach (JsonElement c in value.EnumerateArray())
                {
                    Component component = go.AddComponent(FindType(c.GetProperty("type").GetString()));
                    foreach (JsonProperty p in c.EnumerateObject())
                    {
                        if (p.Name != "type")
                        {
                            Set(component, p.Name, p.Value);
                        }
                    }
                }
            }
            if (e.TryGetProperty("children", out value))
            {
                foreach (JsonElement child in value.EnumerateArray())
                {
                    Build(child, go.transform);
                }
            }
            return go;
        }

        static Type FindType(string name)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string ns in new[] { "UnityEngine.UI.", "UnityEngine.", "" })
                {
                    Type t = asm.GetType(ns + name);
                    if (t != null)
                    {
                        return t;
                    }
                }
            }
            throw new TypeLoadException("No component type " + name);
        }

        static void Set(object target, string member, JsonElement value)
        {
            PropertyInfo p = target.GetType().GetProperty(member);
            FieldInfo f = p == null ? target.GetType().GetField(member) : null;
            Type type = p != null ? p.PropertyType : f.FieldType;
            object v;
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object o = (Object)Activator.CreateInstance(type, true);
                o.name = value.GetString();
                v = o;
            }
            else if (type.IsEnum)
            {
                v = Enum.Parse(type, value.GetString());
            }
            else
            {
                v = JsonSerializer.Deserialize(value.GetRawText(), type);
            }
            if (p != null)
            {
                p.SetValue(target, v);
            }
            else
            {
                f.SetValue(target, v);
            }
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// With fields included, System.Text.Json writes public fields and public properties and
        /// skips private fields. Unity's JsonUtility writes public fields and private fields marked
        /// SerializeField, but no properties.
        /// </summary>
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), s_Options);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, s_Options);
        }
    }

    public struct Hash128
    {
        string m_Text;

        public static Hash128 Parse(string hashString)
        {
            Hash128 h = new Hash128();
            // This stub keeps the text as given, unchecked. Unity parses the hex digits into a
            // 128-bit value, which its ToString writes back as 32 hex digits.
            h.m_Text = hashString;
            return h;
        }

        public override string ToString()
        {
            return m_Text ?? "00000000000000000000000000000000";
        }
    }

    /// <summary>
    /// A bundle is the file's bytes from the offset on. The stand-in's bundles hold no assets but
    /// the manifest (lines "bundle hash") and text.
    /// </summary>
    public class AssetBundle : Object
    {
        byte[] m_Data;

        public static AssetBundle LoadFromFile(string path)
        {
            return LoadFromFile(path, 0, 0);
        }

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            // This stub ignores crc, unlike Unity, which checks the data against a non-zero crc
            // and fails the load when they do not match.
            if (!File.Exists(path))
            {
                Debug.LogErrorFormat("Unable to open archive file: {0}", path);
                return null;
            }
            byte[] all = File.ReadAllBytes(path);
            AssetBundle bundle = new AssetBundle();
            bundle.name = Path.GetFileName(path);
            bundle.m_Data = new byte[all.Length - (int)offset];
            Array.Copy(all, (int)offset, bundle.m_Data, 0, bundle.m_Data.Length);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) == typeof(AssetBundleManifest))
            {
                return new AssetBundleManifest(Encoding.UTF8.GetString(m_Data)) as T;
            }
            if (typeof(T) == typeof(TextAsset))
            {
                // In this stub, any name gives a TextAsset of the bundle's whole data, unlike
                // Unity, which returns null for a name the bundle does not hold.
                return new TextAsset(name, m_Data) as T;
            }
            return null;
        }
    }

    public class AssetBundleManifest : Object
    {
        List<string> m_Bundles = new List<string>();
        Dictionary<string, Hash128> m_Hashes = new Dictionary<string, Hash128>();

        internal AssetBundleManifest(string text)
        {
            name = "AssetBundleManifest";
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.Trim().Split(' ');
                if (parts.Length == 2)
                {
                    m_Bundles.Add(parts[0]);
                    m_Hashes[parts[0]] = Hash128.Parse(parts[1]);
                }
            }
        }

        public string[] GetAllAssetBundles()
        {
            return m_Bundles.ToArray();
        }

        public Hash128 GetAssetBundleHash(string assetBundleName)
        {
            Hash128 hash;
            m_Hashes.TryGetValue(assetBundleName, out hash);
            return hash;
        }
    }
}
