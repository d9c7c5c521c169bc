/*
 * Holds the shared state of the partial GameAssets class and the small records its other parts
 * pass around. This state covers a name index of loaded objects for each kind, game bundle assets
 * held loaded together with the mods that asked for them, prefabs and assets still waiting to be
 * filled, a fill tally for each mod, and notes said once. FindFor reads a text address and
 * resolves it through Get. When nothing is found, it warns once for that kind and address and adds
 * the nearest name the game knows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    // The game's own assets by name or path, and the stand-ins in mods' prefabs and bundles that
    // name them.
    public static partial class GameAssets
    {
        // What has been loaded of one kind, by name.
        private sealed class LoadedNames
        {
            /// <summary>
            /// Built lazily by LoadedByName, with ListLoaded as its source; each scan by ListLoaded
            /// also refills Count.
            /// </summary>
            internal LookupIndex<UnityEngine.Object> Index;
            // How many loaded things bore each name, where more than one did.
            internal Dictionary<string, int> Count = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        // A game asset kept loaded from the game's bundles, and the mods that asked for it.
        private sealed class Hold
        {
            internal string Path;
            /// <summary>
            /// Stored only after Load succeeded and gave something of the kind asked for, so each
            /// held reference is one that loaded.
            /// </summary>
            internal SoftReferenceableAssets.SoftReference<UnityEngine.Object> Reference;
            /// <summary>
            /// Owner names with ordinal comparison, so a mod that asks for the same path twice is
            /// listed once.
            /// </summary>
            internal readonly HashSet<string> Mods = new HashSet<string>(StringComparer.Ordinal);
        }

        // A prefab, or a bundle's other assets, still to be filled.
        private sealed class Waiting
        {
            /// <summary>
            /// Set by Fill for a single prefab. FillBundle leaves it null and puts the bundle's
            /// materials and scriptable objects in Others instead.
            /// </summary>
            internal GameObject Prefab;
            internal UnityEngine.Object[] Others;
            /// <summary>
            /// The mod whose tally receives what Run finds.
            /// </summary>
            internal Assembly Mod;
        }

        // What one mod's fills came to.
        private sealed class Tally
        {
            /// <summary>
            /// Running total of fills over every Run for this mod.
            /// </summary>
            internal int Filled;
            /// <summary>
            /// The summary line last logged; Report passes over a mod whose line has not changed.
            /// </summary>
            internal string Reported;
            internal readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Run keeps this free of duplicates. WorldReady clears it before retrying, so
            /// afterwards it lists only what the latest retries still miss.
            /// </summary>
            internal readonly List<string> Missing = new List<string>();
        }

        /// <summary>
        /// Compares by identity rather than Equals, so Walk's seen-set tracks each object or list
        /// instance even where a type overrides equality; RuntimeHelpers.GetHashCode gives the
        /// matching identity hash.
        /// </summary>
        private sealed class ByReference : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            int IEqualityComparer<object>.GetHashCode(object o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }

        /// <summary>
        /// One LoadedNames per kind, created the first time LoadedByName is asked for that kind.
        /// </summary>
        private static readonly Dictionary<Type, LoadedNames> Loaded = new Dictionary<Type, LoadedNames>();
        /// <summary>
        /// Instance ids of what filling put in: found game assets and child copies. Walk.Asset
        /// skips these, so game materials placed by a fill are not walked as mod assets.
        /// </summary>
        private static readonly HashSet<int> FromGame = new HashSet<int>();

        /// <summary>
        /// Set by WorldReady. After it, Fill and FillBundle report at once, and Lookup adds a
        /// nearest-name hint to each miss.
        /// </summary>
        private static bool _worldSeen;

        // IncludeAll. Reflection, because SoftReferenceableAssets does not say whether it was done.
        private static readonly FieldInfo AllField =
            typeof(Runtime).GetField("s_allAssetsLoadable", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Non-null once the game has read its asset list; IncludeAll treats that as too late.
        /// </summary>
        private static readonly FieldInfo LoaderField =
            typeof(Runtime).GetField("s_assetLoader", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// The owner that made all assets loadable, or a fixed text when another mod did it
        /// directly; null until then.
        /// </summary>
        private static string _allBy;

        /// <summary>
        /// Keyed by bundle path without regard to case, so one path written in any case shares one
        /// Hold.
        /// </summary>
        private static readonly Dictionary<string, Hold> Holds =
            new Dictionary<string, Hold>(StringComparer.OrdinalIgnoreCase);

        // Find: the game's asset by its address. Null where the address names nothing of the kind
        // asked for.
        private static UnityEngine.Object FindFor(Type type, string address, Assembly mod)
        {
            AssetAddress a;
            // An address that does not parse goes to Log.Error instead of the once-only warning
            // used for misses below.
            if (!StandInRules.TryRead(address, out a))
            {
                Log.Error("GameAssets.Find: '" + address + "' is not an asset address.");
                return null;
            }

            var found = Get(type, a, mod);
            if (found == null)
            {
                // The key pairs kind with address, so one address missed as a Mesh and as a
                // Material warns twice, while a repeated miss of one kind warns once.
                var key = "gameasset:" + type.Name + ":" + a?.ToString();

                // The last argument tells StandInRules.Missing whether IncludeAll has been done.
                Log.WarnOnce(key, ContentModule.Owner(mod) + ": " +
                    StandInRules.Missing(null, Kind(type), a, Nearest(type, a), _allBy != null));
            }

            return found;
        }

        // Each mod's fills, by owner.
        private static readonly SortedDictionary<string, Tally> Tallies =
            new SortedDictionary<string, Tally>(StringComparer.Ordinal);

        // What was said once this session.
        private static readonly List<string> Notes = new List<string>();

        // Prefabs and assets whose stand-ins are not all filled yet.
        private static readonly List<Waiting> Pending = new List<Waiting>();
    }
}
