using System;
using System.Collections.Generic;
using System.Globalization;

namespace Runeskald.Pure
{
    // Where a game asset lives: a root (a loadable name or an "Assets/" path),
    // an optional child path inside a prefab, and an optional slot.
    internal sealed class AssetAddress
    {
        internal string Root = "";
        internal string Child = "";
        /// <summary>
        /// -1 means no slot; TryRead only ever sets a non-negative one.
        /// </summary>
        internal int Slot = -1;

        internal bool InPrefab { get { return Child.Length > 0 || Slot >= 0; } }

        /// <summary>
        /// A path root keeps its inner slashes in Root, so TryRead gives it no Child.
        /// </summary>
        internal bool IsPath { get { return Root.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase); } }

        public override string ToString()
        {
            // Example: Root "SwordIron", Child "attach" and Slot 2 give "SwordIron/attach#2".
            return Root + (Child.Length > 0 ? "/" + Child : "") + (Slot >= 0 ? "#" + Slot.ToString(CultureInfo.InvariantCulture) : "");
        }
    }

    // Stand-in assets: the game's loadable names reachable from mod content -
    // parsing a stand-in name, describing an address or a miss, tidying a
    // loaded copy's name back into a root, ranking candidates. Unity-free.
    internal static class StandInRules
    {
        internal const string Marker = "rs~";

        internal static bool IsStandIn(string name) { return name != null && name.StartsWith(Marker, StringComparison.Ordinal); }

        // "<root>" or "<root>/<child path>" with an optional trailing "#<slot>"; '~' stands for '/'
        internal static bool TryParse(string name, out AssetAddress address)
        {
            address = null;
            if (!IsStandIn(name)) return false;
            // Example: "rs~SwordIron~attach#2(Clone)" loses "(Clone)" and becomes
            // "SwordIron/attach#2", which reads as root SwordIron, child attach, slot 2. The
            // marker is cut off before '~' is replaced, so its own '~' never reads as a slash.
            return TryRead(StripCopySuffix(name.Substring(Marker.Length)).Replace('~', '/'), out address);
        }

        // The same stand-in name exactly as written, without a copy suffix
        internal static bool TryParseExact(string name, out AssetAddress address)
        {
            address = null;
            if (!IsStandIn(name)) return false;
            string body = name.Substring(Marker.Length);
            // True only when stripping removes nothing, so "rs~Sword(Clone)" fails here but parses
            // with TryParse.
            return StripCopySuffix(body) == body && TryRead(body.Replace('~', '/'), out address);
        }

        // The shared text grammar: "<root>" / "<root>/<child path>", an
        // optional trailing "#<slot>"
        internal static bool TryRead(string text, out AssetAddress address)
        {
            address = null;
            if (string.IsNullOrEmpty(text)) return false;
            var a = new AssetAddress();
            // The last '#' starts the slot, and what follows must be plain digits, so "x#", "x#-1"
            // and "x# 3" all fail.
            int dot = text.LastIndexOf('#'); // no real path has a '#'
            if (dot >= 0)
            {
                int slot;
                if (!int.TryParse(text.Substring(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out slot)) return false;
                a.Slot = slot;
                text = text.Substring(0, dot);
            }
            a.Root = text;
            // Only non-path roots split at the first '/'. "Sword/a/b" gives Child "a/b", while
            // "Assets/Items/Sword.prefab" stays whole in Root.
            if (!a.IsPath)
            {
                int slash = text.IndexOf('/');
                if (slash >= 0) { a.Root = text.Substring(0, slash); a.Child = text.Substring(slash + 1); }
                // A child with a leading or trailing slash or an empty segment is refused. So is a
                // root followed by a lone '/', such as "Sword/".
                if (a.Child.Length > 0 && (a.Child[0] == '/' || a.Child[a.Child.Length - 1] == '/' || a.Child.Contains("//"))) return false;
                if (slash >= 0 && a.Child.Length == 0) return false;
            }
            // A root that is empty or only whitespace, as in "/child", is refused.
            if (a.Root.Trim().Length == 0) return false;
            address = a;
            return true;
        }

        /// <summary>
        /// The inverse of TryRead: "SwordIron/attach#2" becomes "rs~SwordIron~attach#2", and a path
        /// root's slashes also become '~'.
        /// </summary>
        internal static string NameFor(AssetAddress a) { return Marker + a.ToString().Replace('/', '~'); }

        // What survives in a loaded copy of a prefab: "(Clone)", Unity's " (n)"
        // and " (Instance)", outermost copy first - applied until the name stops changing
        internal static string StripCopySuffix(string name)
        {
            string before;
            do
            {
                before = name;
                // Example: "Sword (1)(Clone) (Instance)" loses " (Instance)", then "(Clone)", then
                // " (1)", ending at "Sword". The 11 and 7 are the lengths of the first two
                // suffixes.
                if (name.EndsWith(" (Instance)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 11);
                else if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
                else if (name.EndsWith(")", StringComparison.Ordinal))
                {
                    int space = name.LastIndexOf(" (", StringComparison.Ordinal);
                    int n;
                    // Only a number between the last " (" and the final ")" is removed, so "Sword
                    // (big)" is left alone. Requiring space > 0 keeps a name from being cut to
                    // nothing.
                    if (space > 0 && int.TryParse(name.Substring(space + 2, name.Length - space - 3), NumberStyles.None, CultureInfo.InvariantCulture, out n))
                        name = name.Substring(0, space);
                }
            } while (name != before);
            return name;
        }

        static readonly Dictionary<string, string[]> Extensions = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "GameObject", new[] { ".prefab", ".fbx", ".obj" } }, { "Mesh", new[] { ".obj", ".fbx", ".asset" } }, { "Material", new[] { ".mat" } },
            { "Texture", new[] { ".png", ".tga", ".tif", ".jpg", ".psd", ".exr", ".asset" } }, { "Sprite", new[] { ".png", ".tga", ".tif", ".jpg", ".psd" } },
            { "AudioClip", new[] { ".wav", ".mp3", ".ogg" } }, { "Shader", new[] { ".shader" } }, { "RuntimeAnimatorController", new[] { ".controller", ".overridecontroller" } },
            { "AnimationClip", new[] { ".anim", ".fbx" } }, { "PhysicsMaterial", new[] { ".physicmaterial" } }, { "ScriptableObject", new[] { ".asset" } }
        };

        // The candidates whose file extension fits the kind, in the order of
        // the kind's extensions; an unknown kind keeps them all
        internal static List<string> Fitting(string kind, IEnumerable<string> paths)
        {
            var all = new List<string>(paths);
            string[] fit;
            // A null or unknown kind returns a copy of all candidates in their given order.
            if (kind == null || !Extensions.TryGetValue(kind, out fit)) return all;
            var first = new List<string>();
            // Each extension collects its matches in turn, ignoring case. For GameObject,
            // ["a.obj", "b.prefab", "c.png"] becomes ["b.prefab", "a.obj"], and paths with no
            // listed extension are dropped.
            foreach (string ext in fit) foreach (string path in all) if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) first.Add(path);
            return first;
        }

        // The join-check finding for an address the host game has nothing for
        internal static string Missing(string where, string kind, AssetAddress address, string nearest, bool allAssets)
        {
            // The where prefix and the closest-name part appear only when given. Without
            // allAssets, the text adds the GameAssets.IncludeAll() hint.
            return (string.IsNullOrEmpty(where) ? "" : where + ": ") + "the game has no " + kind + " '" + address + "' that can be loaded"
                + (nearest != null ? " (closest name: '" + nearest + "')" : "")
                + (allAssets ? "." : ". Assets that only exist in the game's bundles need GameAssets.IncludeAll() in the mod's Awake.");
        }

        // A name that resolves to more than one live asset, the ways to be exact
        internal static string Repeated(string kind, string name, int count)
        {
            return "The game has " + count + " loaded assets of type " + kind + " named '" + name
                + "'; one of them is used. Name the prefab it is in to be exact, for example 'SwordIron/attach' (runeskald assets <prefab> lists them).";
        }

        internal static string Summary(string mod, int filled, int missing, int skipped)
        {
            return "Game assets for " + mod + ": " + filled + " filled in, " + missing + " missing"
                + (skipped > 0 ? ", " + skipped + " not needed on a dedicated server" : "") + ".";
        }

        internal static bool OnlyForPlayers(string kind)
        {
            // Ordinal comparison against five kind names; null and every other kind give false.
            return kind == "Shader" || kind == "Material" || kind == "Texture" || kind == "Sprite" || kind == "AudioClip";
        }
    }
}
