/*
 * Stand-in for the game's soft-referenced asset system (SoftReferenceableAssets): not the real
 * game, only the members Runeskald calls. The host registers the game's asset paths with their
 * objects; a SoftReference loads the object of its id.
 */
using System;
using System.Collections.Generic;

namespace SoftReferenceableAssets {
    public struct AssetID : IEquatable<AssetID> {
        public readonly uint Value;
        public AssetID(uint value) { Value = value; }
        public bool IsValid => Value != 0;
        public bool Equals(AssetID other) => Value == other.Value;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString("x8");
    }

    public static class Runtime {
        private static readonly Dictionary<string, AssetID> Paths = new Dictionary<string, AssetID>(StringComparer.Ordinal);
        internal static readonly Dictionary<AssetID, UnityEngine.Object> Objects = new Dictionary<AssetID, UnityEngine.Object>();
        public static bool AllLoadable { get; private set; }

        /// <summary>The host's part: the game's asset at a path.</summary>
        public static AssetID StandInRegister(string path, UnityEngine.Object asset) {
            var id = new AssetID((uint)Paths.Count + 1);
            Paths[path] = id;
            Objects[id] = asset;
            return id;
        }

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => new Dictionary<string, AssetID>(Paths);
        public static void MakeAllAssetsLoadable() => AllLoadable = true;
    }

    public enum LoadResult { RESULT_OK, RESULT_FAILED }

    public struct SoftReference<T> where T : UnityEngine.Object {
        public AssetID m_assetID;
        private int _loads;
        public SoftReference(AssetID id) { m_assetID = id; _loads = 0; }
        public bool IsValid => m_assetID.IsValid;
        public T Asset => _loads > 0 && Runtime.Objects.TryGetValue(m_assetID, out var o) ? o as T : null;
        public LoadResult Load() { if (!Runtime.Objects.ContainsKey(m_assetID)) return LoadResult.RESULT_FAILED; _loads++; return LoadResult.RESULT_OK; }
        public void Release() { if (_loads > 0) _loads--; }
    }
}
