/*
 * Stand-in for UnityEngine.AssetBundle: not the real engine and not Unity's bundle format. A
 * stand-in bundle is a plain UTF-8 text file of its own layout:
 *     line 1: "RSBUNDLE <bundle name>"
 *     then one asset a line: "<asset path>\t<type name>", e.g. "assets/rs/sword.prefab\tGameObject"
 * (type names are UnityEngine or game class names). Loading an asset creates one object of that
 * type named after the file, kept for the bundle's life. As in Unity, two loaded bundles may not
 * share a name: the second load answers null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly List<KeyValuePair<string, Type>> _entries = new List<KeyValuePair<string, Type>>();
        private readonly Dictionary<string, Object> _made = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Always false in this stub; Unity gives true for a bundle built from scenes.
        /// </summary>
        public bool isStreamedSceneAssetBundle => false;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var lines = Encoding.UTF8.GetString(binary).Replace("\r", "").Split('\n');
            if (!lines[0].StartsWith("RSBUNDLE ", StringComparison.Ordinal)) return null;
            var bundle = new AssetBundle { name = lines[0].Substring(9).Trim() };
            foreach (var b in Loaded)
                if (string.Equals(b.name, bundle.name, StringComparison.OrdinalIgnoreCase)) return null;
            for (int i = 1; i < lines.Length; i++)
            {
                var parts = lines[i].Split('\t');
                if (parts.Length != 2) continue;
                var type = Type.GetType("UnityEngine." + parts[1]) ?? Type.GetType(parts[1]);
                if (type != null) bundle._entries.Add(new KeyValuePair<string, Type>(parts[0].Trim(), type));
            }
            Loaded.Add(bundle);
            return bundle;
        }

        public bool Contains(string name) => Find(name).Key != null;

        public string[] GetAllAssetNames() => _entries.ConvertAll(e => e.Key).ToArray();

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            var entry = Find(name);
            if (entry.Key == null) return null;
            var asset = Make(entry);
            if (asset is GameObject && !typeof(GameObject).IsAssignableFrom(type) && typeof(Component).IsAssignableFrom(type))
                return ((GameObject)asset).GetComponent(type);
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        public Object[] LoadAllAssets()
        {
            var all = new List<Object>();
            foreach (var e in _entries) all.Add(Make(e));
            return all.ToArray();
        }

        /// <summary>
        /// Unlike Unity, which destroys the bundle itself on Unload, this stub keeps the bundle
        /// usable, so a later LoadAsset on it makes fresh objects.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (var o in _made.Values) DestroyImmediate(o);
            _made.Clear();
        }

        private KeyValuePair<string, Type> Find(string name)
        {
            foreach (var e in _entries)
                if (string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(e.Key), name, StringComparison.OrdinalIgnoreCase))
                    return e;
            return default;
        }

        private Object Make(KeyValuePair<string, Type> entry)
        {
            if (_made.TryGetValue(entry.Key, out var made) && made != null) return made;
            string assetName = Path.GetFileNameWithoutExtension(entry.Key);
            // A Texture2D asset is always 2 by 2 here, where Unity gives the stored texture's real
            // size.
            if (entry.Value == typeof(GameObject)) made = new GameObject(assetName) { _inScene = false };
            else if (entry.Value == typeof(Texture2D)) made = new Texture2D(2, 2);
            else if (entry.Value == typeof(Material)) made = new Material((Shader)null);
            else made = (Object)Activator.CreateInstance(entry.Value);
            made.name = assetName;
            _made[entry.Key] = made;
            return made;
        }
    }
}
