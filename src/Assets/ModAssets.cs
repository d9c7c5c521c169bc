/*
 * Loads a mod's asset bundles, images and text from beside its dll or from its embedded resources,
 * and indexes the game's own asset paths. LoadBundle caches by mod and name. LoadOnce records each
 * loaded bundle in Sources so that the same file or the same bytes asked for under another name,
 * or by another mod, reuse one bundle. LoadTexture and LoadSprite decode images through a
 * reflected Unity method. The vanilla lookups share one index that is built lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Runeskald.Content;
using Runeskald.Core;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    /// <summary>
    /// Loads a mod's own AssetBundles, textures and embedded files, and looks up the
    /// game's own assets by path or by name.
    /// </summary>
    public static class ModAssets
    {
        /// <summary>
        /// Key is "assembly name|requested name", compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every bundle Runeskald loaded, with where it came from, so that the same bundle
        /// asked for twice, by path or by content, is loaded only once.
        /// </summary>
        private static readonly List<Source> Sources = new List<Source>();

        /// <summary>
        /// Two sources match when their full paths are equal or their contents are: same length and
        /// the same SHA-256. The length test comes first, so files of different sizes are never
        /// hashed.
        /// </summary>
        private sealed class Source
        {
            internal AssetBundle Bundle;
            internal string Mod;
            internal string Path;
            internal long Length;
            internal Func<Stream> Open;
            private string _hash;

            internal bool SameAs(Source o)
            {
                if (Path != null && string.Equals(Path, o.Path, StringComparison.OrdinalIgnoreCase)) return true;
                return Length == o.Length && Hash() == o.Hash();
            }

            /// <summary>
            /// Computed once per source through Open and then cached in _hash.
            /// </summary>
            private string Hash()
            {
                if (_hash != null) return _hash;
                using (SHA256 sha = SHA256.Create())
                using (Stream s = Open())
                    return _hash = BitConverter.ToString(sha.ComputeHash(s));
            }
        }

        /// <summary>The folder the mod's dll lives in.</summary>
        public static string ModFolder(Assembly mod = null)
        {
            // Without an argument this is the assembly of the method calling ModFolder.
            mod = mod ?? Assembly.GetCallingAssembly();
            return Path.GetDirectoryName(mod.Location);
        }

        /// <summary>
        /// Loads an AssetBundle that lives next to the mod's dll, in its "assets" folder,
        /// or embedded in it.
        ///
        /// Error rule: logs and returns null when the bundle is missing or cannot be loaded.
        /// Exceptions: ArgumentException for an empty name.
        /// </summary>
        public static AssetBundle LoadBundle(string name, Assembly mod = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty");
            mod = mod ?? Assembly.GetCallingAssembly();

            string key = mod.GetName().Name + "|" + name;
            AssetBundle cached;
            // A cached bundle that Unity has since destroyed compares equal to null, so it is
            // looked up again.
            if (Bundles.TryGetValue(key, out cached) && cached != null) return cached;

            string dir = Path.GetDirectoryName(mod.Location);
            // The folder beside the dll is tried before its assets subfolder; embedded resources
            // come last.
            var candidates = new[]
            {
                Path.Combine(dir, name),
                Path.Combine(Path.Combine(dir, "assets"), name),
            };

            foreach (string file in candidates)
            {
                if (!File.Exists(file)) continue;
                string path = Path.GetFullPath(file);
                // Open is called only if a hash is needed to compare contents.
                Source src = new Source { Mod = mod.GetName().Name, Path = path, Length = new FileInfo(path).Length, Open = () => File.OpenRead(path) };
                return LoadOnce(key, name, src, () => AssetBundle.LoadFromFile(path));
            }

            byte[] embedded = ReadEmbedded(name, mod);
            if (embedded != null)
            {
                // Embedded sources have no path, so they match others only by content. Open reads
                // the resource again to get a fresh stream.
                Source src = new Source { Mod = mod.GetName().Name, Length = embedded.Length, Open = () => new MemoryStream(ReadEmbedded(name, mod), false) };
                return LoadOnce(key, name, src, () => AssetBundle.LoadFromMemory(embedded));
            }

            Log.Error("Asset bundle '" + name + "' not found next to " + mod.GetName().Name + ".dll or embedded in it.");
            return null;
        }

        /// <summary>
        /// Loads the bundle once: a source that is the same file or the same bytes as one
        /// already loaded, or a bundle of that name that Unity already holds, is reused.
        /// </summary>
        private static AssetBundle LoadOnce(string key, string name, Source src, Func<AssetBundle> load)
        {
            // Sources whose bundle was destroyed are dropped, so they can no longer be matched.
            Sources.RemoveAll(s => s.Bundle == null);

            foreach (Source have in Sources)
            {
                if (!have.SameAs(src)) continue;
                // Reused bundles are also stored under this key, so the next call hits the cache.
                return Bundles[key] = have.Bundle;
            }

            // A bundle with this name that Unity already holds but Runeskald did not load is used as it is.
            string file = Path.GetFileName(name);
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (b == null || !string.Equals(b.name, file, StringComparison.OrdinalIgnoreCase)) continue;
                // Bundles loaded through Runeskald are skipped here. A same-named bundle with
                // other content therefore reaches load(), which fails and produces the name-clash
                // message below.
                if (Sources.Exists(s => s.Bundle == b)) continue;
                Log.Debug("Asset bundle '" + file + "' for " + src.Mod + " was already loaded without Runeskald; that one is used.");
                return Bundles[key] = b;
            }

            src.Bundle = load();
            if (src.Bundle == null)
            {
                // Finds the Runeskald-loaded bundle holding the clashing name to explain the
                // failure; no null check is needed because dead sources were removed above.
                Source other = Sources.Find(s => string.Equals(s.Bundle.name, file, StringComparison.OrdinalIgnoreCase));
                Log.Error("Asset bundle '" + name + "' of " + src.Mod + " could not be loaded" +
                    (other != null
                        ? ": " + other.Mod + " has loaded a different bundle that was also built with the name '" + other.Bundle.name + "', and Unity cannot have both. One of the mods has to build its bundle under a name of its own."
                        : " (made with another Unity version, or a bundle built with the same name is already loaded?)."));
                return null;
            }

            Sources.Add(src);
            Bundles[key] = src.Bundle;
            // Called after every newly loaded bundle, as after each asset found by Load.
            Prefabs.ForgetLoadedIndex();
            return src.Bundle;
        }

        /// <summary>
        /// Loads an asset out of a mod's bundle, logging if it is missing.
        ///
        /// Error rule: logs and returns null for a missing asset or a null bundle.
        /// </summary>
        public static T Load<T>(AssetBundle bundle, string assetName) where T : UnityEngine.Object
        {
            if (bundle == null)
            {
                Log.Error("Load<" + typeof(T).Name + ">('" + assetName + "'): bundle is null.");
                return null;
            }
            T asset = bundle.LoadAsset<T>(assetName);
            if (asset == null)
            {
                Log.Error("Asset '" + assetName + "' (" + typeof(T).Name + ") is not in bundle '" + bundle.name + "'.");
            }
            else
            {
                Prefabs.ForgetLoadedIndex();
            }
            return asset;
        }

        /// <summary>
        /// Built together by IndexVanilla: paths compared case-insensitively, names by exact case.
        /// </summary>
        private static Dictionary<string, List<string>> _vanillaByName;
        private static Dictionary<string, AssetID> _vanillaByPath;

        /// <summary>
        /// Reads a file embedded in the mod's own assembly.
        ///
        /// Error rule: returns null when the resource is missing.
        /// </summary>
        public static byte[] ReadEmbedded(string name, Assembly mod = null)
        {
            mod = mod ?? Assembly.GetCallingAssembly();
            string resource = null;
            foreach (string n in mod.GetManifestResourceNames())
            {
                // The first match wins, in the order the assembly lists its resources; for example
                // "MyMod.assets.icon.png" matches "icon.png".
                if (n.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
                {
                    resource = n;
                    break;
                }
            }
            if (resource == null) return null;
            using (Stream s = mod.GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                // The resource stream is copied in chunks because its length is not read up front.
                byte[] buf = new byte[81920];
                int read;
                while ((read = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, read);
                return ms.ToArray();
            }
        }

        /// <summary>Text file from next to the dll, falling back to an embedded one; BOM stripped.</summary>
        public static string ReadText(string name, Assembly mod = null)
        {
            mod = mod ?? Assembly.GetCallingAssembly();
            string dir = Path.GetDirectoryName(mod.Location);
            string file = Path.Combine(dir, name);
            // File.ReadAllText detects and removes a BOM by itself; the embedded branch below
            // strips it by hand. Null when neither a file nor a resource exists.
            if (File.Exists(file)) return File.ReadAllText(file);
            byte[] bytes = ReadEmbedded(name, mod);
            if (bytes == null) return null;
            return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        }

        /// <summary>
        /// PNG/JPG next to the dll, or embedded.
        ///
        /// Error rule: logs and returns null if the file is missing or cannot be decoded;
        /// the texture made for a file that cannot be decoded is destroyed.
        /// </summary>
        public static Texture2D LoadTexture(string name, Assembly mod = null, bool linear = false)
        {
            mod = mod ?? Assembly.GetCallingAssembly();
            string dir = Path.GetDirectoryName(mod.Location);
            // Only the folder beside the dll is searched, not its assets subfolder.
            string file = Path.Combine(dir, name);
            byte[] bytes = File.Exists(file) ? File.ReadAllBytes(file) : ReadEmbedded(name, mod);
            if (bytes == null)
            {
                Log.Error("Texture '" + name + "' not found for " + mod.GetName().Name + ".");
                return null;
            }
            // The 2x2 size is replaced by the decoded image. Mipmaps are on, and linear selects
            // linear rather than sRGB color space.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!DecodeImage(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                Log.Error("Texture '" + name + "' is not a PNG or JPG.");
                return null;
            }
            tex.name = Path.GetFileNameWithoutExtension(name);
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Decodes the image through ImageConversion.LoadImage(Texture2D, byte[], bool),
        /// looked up by reflection once.
        /// </summary>
        private static bool DecodeImage(Texture2D tex, byte[] data)
        {
            if (_loadImage == null)
            {
                _loadImage = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (_loadImage == null)
                {
                    Log.Error("ImageConversion.LoadImage(Texture2D, byte[], bool) is missing in this game version.");
                    return false;
                }
            }
            // The last argument is markNonReadable, passed as false so the pixels stay readable
            // after loading.
            return (bool)_loadImage.Invoke(null, new object[] { tex, data, false });
        }

        /// <summary>
        /// Stays null if the lookup fails, so the lookup and its error happen again on every call.
        /// </summary>
        private static MethodInfo _loadImage;

        /// <summary>
        /// LoadTexture made into a sprite.
        ///
        /// Error rule: returns null when the texture does not load.
        /// </summary>
        public static Sprite LoadSprite(string name, Assembly mod = null, float pixelsPerUnit = 100f)
        {
            // The calling assembly is passed explicitly; otherwise LoadTexture would see this
            // assembly as its caller.
            Texture2D tex = LoadTexture(name, mod ?? Assembly.GetCallingAssembly());
            return tex == null ? null : ToSprite(tex, pixelsPerUnit);
        }

        public static Sprite ToSprite(Texture2D tex, float pixelsPerUnit = 100f)
        {
            if (tex == null) return null;
            // Covers the whole texture with its pivot at the center.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            s.name = tex.name;
            return s;
        }

        // ------------------------------------------------------------------
        // Vanilla assets: path -> AssetID from the game's own index.
        // ------------------------------------------------------------------

        /// <summary>
        /// Indexes the game's soft-reference asset table once, by full path and by file
        /// name without extension.
        /// </summary>
        private static void IndexVanilla()
        {
            // Both dictionaries are created before the read, so a failed or null read leaves empty
            // indexes that are never filled later.
            if (_vanillaByName != null) return;
            _vanillaByName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            _vanillaByPath = new Dictionary<string, AssetID>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, AssetID> all;
            try { all = Runtime.GetAllAssetPathsInBundleMappedToAssetID(); }
            catch (Exception ex)
            {
                Log.Warn("The game's soft-reference index is not readable: " + ex.Message);
                return;
            }
            if (all == null) return;

            foreach (KeyValuePair<string, AssetID> kv in all)
            {
                _vanillaByPath[kv.Key] = kv.Value;
                string file = Path.GetFileNameWithoutExtension(kv.Key);
                List<string> list;
                // Example: "a/Foo.prefab" and "b/Foo.mat" both land in the list under "Foo".
                if (!_vanillaByName.TryGetValue(file, out list)) _vanillaByName[file] = list = new List<string>(1);
                list.Add(kv.Key);
            }
        }

        /// <summary>
        /// AssetID for a vanilla asset by exact path or, failing that, by name without
        /// extension (the first path with that name).
        ///
        /// Error rule: false when nothing matches.
        /// </summary>
        public static bool TryGetVanillaId(string nameOrPath, out AssetID id)
        {
            id = default(AssetID);
            if (string.IsNullOrEmpty(nameOrPath)) return false;
            IndexVanilla();
            // The index always exists after IndexVanilla; a failed read leaves it empty.
            if (_vanillaByPath == null) return false;
            List<string> hits;
            // An exact path wins; otherwise the first path recorded for that name, in the order
            // the game's table was enumerated.
            return _vanillaByPath.TryGetValue(nameOrPath, out id) ||
                   (_vanillaByName.TryGetValue(nameOrPath, out hits) && _vanillaByPath.TryGetValue(hits[0], out id));
        }

        /// <summary>
        /// Every vanilla path that matches: the exact path if there is one, otherwise every
        /// path with that name. Empty when nothing matches.
        /// </summary>
        internal static List<string> VanillaCandidates(string nameOrPath)
        {
            IndexVanilla();
            if (_vanillaByPath != null && _vanillaByPath.ContainsKey(nameOrPath)) return new List<string> { nameOrPath };
            List<string> hits;
            // The list for a name is the index's own list, not a copy.
            return _vanillaByName.TryGetValue(nameOrPath, out hits) ? hits : new List<string>();
        }

        /// <summary>
        /// Every path in the game's own index.
        ///
        /// Error rule: returns an empty sequence when the index is unreadable.
        /// </summary>
        public static IEnumerable<string> VanillaPaths()
        {
            IndexVanilla();
            // Returns the live key collection of the path index.
            return _vanillaByPath != null ? _vanillaByPath.Keys : new string[0];
        }
    }
}
