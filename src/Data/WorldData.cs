/*
 * Holds per-world string values for each mod on the server and writes them to one file per mod and
 * world when the game starts a world save. ModWorldData reads and writes through WorldData.Store.
 * Store checks for a server with a loaded world, resets the in-memory stores when the world uid
 * changed, and opens a mod's store with Load as the file reader. OnWorldSaveStarted raises Saving
 * so mods can set final values, then writes each store from Stores.ToSave() through a temporary
 * file. A file that cannot be read reports ReadFailed; one that reads but cannot be parsed is
 * copied aside, and the mod starts empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Runeskald.Core;
using Runeskald.Pure;

namespace Runeskald.Data
{
    /// <summary>
    /// Single string values that belong to one world, owned by one mod.
    /// <para>
    /// When the game announces a world save (<c>ZNet.WorldSaveStarted</c>), every
    /// mod's changed data is written, keyed by the world's uid.
    /// </para>
    /// The files live in a folder of their own under the game's save data folder,
    /// one per world and mod:
    /// <code>
    /// runeskald_worlds/
    ///     &lt;world uid&gt;/
    ///         my_mod.kv
    ///         another_mod.kv
    /// </code>
    /// Only the server keeps world data: on a client <c>For()</c> returns a handle
    /// that is never available.
    /// </summary>
    public static class WorldData
    {
        // Set when ZNet.WorldSaveStarted was found at start-up; otherwise no file
        // is read or written.
        private static bool _active;

        /// <summary>
        /// Raised at the start of a world save, before any file is written, so a Set inside a
        /// handler is part of the same save.
        /// </summary>
        public static event Action Saving;

        internal static void Init()
        {
            // The event is a member of a vanilla class and could be renamed or
            // moved. If the check misses, this library stays off.
            System.Reflection.FieldInfo saveStarted;
            // No patches, only a check that the event exists; the FieldInfo itself is not used
            // afterwards.
            _active = Patches.Apply("WorldData", new List<PatchSpec>(), new List<MemberInfoCheck> {
                MemberInfoCheck.Field(typeof(ZNet), "WorldSaveStarted", out saveStarted),
            });
            if (!_active)
                return;

            // Subscribed only once the check has passed.
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
            // At session end every mod's in-memory store is reset; Store does the same when the
            // world changes.
            Session.Ended += () => { Stores.Reset(); };
        }

        /// <summary>
        /// <c>true</c> when a world is loaded here and saving can work: this is a
        /// server and the check at start-up succeeded.
        /// </summary>
        public static bool Available
        {
            // A uid of 0 counts as no world.
            get { return _active && Session.IsServer && ZNet.World != null && ZNet.World.m_uid != 0; }
        }

        /// <summary>Data of one mod; <c>modId</c> becomes the file name.</summary>
        public static ModWorldData For(string modId)
        {
            if (string.IsNullOrEmpty(modId))
                throw new System.ArgumentException("modId is empty");

            ModWorldData handle;
            // One cached handle per modId, compared ordinally, so For() with the same modId
            // returns the same object.
            if (!Handles.TryGetValue(modId, out handle))
                Handles[modId] = handle = new ModWorldData(modId);
            return handle;
        }

        internal static KvStore Store(string modId)
        {
            if (!Available)
                return null;

            long uid = ZNet.World.m_uid;
            // Checked on every access: when the loaded world differs from the one the stores
            // belong to, they are reset, and changes not yet saved for the old world are dropped
            // with a warning.
            if (Stores.IsOtherWorld(uid))
            {
                if (Stores.ToSave().Count > 0)
                    Log.Warn("World data changed after the last save of world " +
                        Stores.World + " was dropped: the world was switched before it was saved.");
                Stores.Reset();
            }
            // Load is the reader that Open uses to fill this mod's store for this uid.
            return Stores.Open(uid, modId, Load);
        }

        private static KvLoadStatus Load(string modId, out Dictionary<string, string> data)
        {
            data = null;
            string path = PathFor(modId);
            string text;
            try
            {
                // No file yet is the normal first case: Missing, with data left null.
                if (!File.Exists(path))
                    return KvLoadStatus.Missing;
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Error("World data " + path + " could not be read (" + ex.Message +
                    "); " + modId + " cannot save world data until the next session, " +
                    "so the file is never replaced unseen.");
                // An I/O failure while reading yields ReadFailed, not Missing, so the existing
                // file is not treated as empty.
                return KvLoadStatus.ReadFailed;
            }

            string error;
            // On a successful parse, data holds the entries.
            if (KvCodec.TryRead(text, out data, out error))
                return KvLoadStatus.Loaded;

            // Keep a copy under a new name and start empty rather than lose the
            // file on the next save.
            string aside = path + ".unreadable";
            try
            {
                // The overwrite flag is set, so an earlier .unreadable copy of the same mod's file
                // is replaced.
                File.Copy(path, aside, true);
            }
            catch (Exception ex)
            {
                // No copy could be kept: block writing so the file is not replaced.
                Log.Error("World data " + path + " is unreadable (" + error +
                    ") and no copy could be kept (" + ex.Message + "); it will not be replaced.");
                data = null;
                return KvLoadStatus.ReadFailed;
            }
            Log.Error("World data " + path + " is unreadable (" + error + "); kept a copy as " +
                aside + " and started empty.");
            data = null;
            // Unreadable with null data: the mod starts empty, and once its data is written again
            // the old content exists only in the copy.
            return KvLoadStatus.Unreadable;
        }

        internal static string Folder()
        {
            // GetSaveDataPath() can come back empty; fall back to Unity's
            // persistent data folder.
            string saveData = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
            // An empty or null save path switches to Unity's persistentDataPath.
            if (string.IsNullOrEmpty(saveData))
                saveData = UnityEngine.Application.persistentDataPath;
            // Reads ZNet.World, so a world must be loaded; for uid 42 the folder is
            // <saveData>/runeskald_worlds/42.
            return Path.Combine(Path.Combine(saveData, "runeskald_worlds"),
                ZNet.World.m_uid.ToString(CultureInfo.InvariantCulture));
        }

        private static string PathFor(string modId)
        {
            StringBuilder name = new StringBuilder();
            for (int i = 0; i < modId.Length; i++)
            {
                char c = modId[i];
                // Any character other than a letter, digit, '.', '-' or '_' becomes '_': "My
                // Mod/x" gives "My_Mod_x.kv", and modIds differing only in such characters share a
                // file.
                name.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(Folder(), name + ".kv");
        }

        private static void OnWorldSaveStarted()
        {
            if (!Available)
                return;

            // Mods set their final values here, before the files are written.
            SafeEvents.Invoke(Saving, "WorldData.Saving");

            // Stores that belong to another world are not written under this world's uid.
            if (Stores.IsOtherWorld(ZNet.World.m_uid))
                return;
            foreach (KeyValuePair<string, KvStore> item in Stores.ToSave())
            {
                try
                {
                    // Each mod's file is written on its own.
                    WriteTo(PathFor(item.Key), item.Value);
                }
                catch (Exception ex)
                {
                    // One mod's failed write does not stop the others.
                    Log.Error("World data of " + item.Key + " could not be saved: " + ex.Message);
                }
            }
        }

        private static void WriteTo(string path, KvStore store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to .tmp first, so the .kv file is swapped only after the whole text
            // has been written; a failed write leaves the old file in place.
            string temp = path + ".tmp";
            // UTF-8 without a byte order mark; Load reads it back as UTF-8.
            File.WriteAllText(temp, KvCodec.Write(store.Data), new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead.
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
            // Cleared only after the swap; if any earlier step throws, Dirty keeps its value.
            store.Dirty = false;
        }

        private static readonly WorldStores Stores = new WorldStores();
        private static readonly Dictionary<string, ModWorldData> Handles
            = new Dictionary<string, ModWorldData>(StringComparer.Ordinal);
    }

    /// <summary>One mod's data in the currently loaded world, reached through WorldData.For().</summary>
    public sealed class ModWorldData
    {
        public readonly string ModId;

        internal ModWorldData(string modId)
        {
            ModId = modId;
        }

        /// <summary>
        /// <c>true</c> while a world is loaded on the server and saving is possible.
        /// A mod may disable its own feature while this is false.
        /// </summary>
        public bool Available
        {
            // The same for every mod, since it depends only on server and world state.
            get { return WorldData.Available; }
        }

        public string Get(string key, string fallback = null)
        {
            KvStore store = WorldData.Store(ModId);
            string value;
            // A null key returns fallback instead of reaching the lookup.
            return store != null && key != null && store.Data.TryGetValue(key, out value) ? value : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int value;
            // An absent value and an unparsable one both return fallback.
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public float GetFloat(string key, float fallback)
        {
            float value;
            return float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Store a value; <c>null</c> erases the entry. <c>false</c> while this is
        /// no server (<see cref="Available"/>).
        /// </summary>
        public bool Set(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                throw new System.ArgumentException("key is empty");

            KvStore store = WorldData.Store(ModId);
            if (store == null)
            {
                // The warning key includes the mod ID, so each mod's warnings are kept apart.
                Log.WarnOnce("wd-none:" + ModId,
                    ModId + " wrote world data where there is none (only the server keeps world data, once a world is loaded).");
                return false;
            }
            // Set when this mod's world file could not be read this session; refusing the write
            // keeps that file from being replaced.
            if (store.WriteBlocked)
            {
                Log.WarnOnce("wd-blocked:" + ModId, ModId +
                    ": world data was not readable this session; the change is not kept.");
                return false;
            }
            string current;
            bool had = store.Data.TryGetValue(key, out current);
            // Dirty is set only on a real change: erasing an absent key or writing the same text
            // leaves it as it was, and the call still returns true.
            if (value == null)
            {
                if (had)
                {
                    store.Data.Remove(key);
                    store.Dirty = true;
                }
            }
            else if (!had || current != value)
            {
                store.Data[key] = value;
                store.Dirty = true;
            }
            return true;
        }

        public bool Set(string key, int value)
        {
            return Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool Set(string key, float value)
        {
            // The round-trip "R" format lets GetFloat read back the same value.
            return Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>Erase one entry.</summary>
        public bool Remove(string key)
        {
            // Goes through Set, so an empty key throws, a client gets false, and erasing an absent
            // key returns true.
            return Set(key, null);
        }

        /// <summary>All stored keys of the current world.</summary>
        public List<string> Keys
        {
            get
            {
                KvStore store = WorldData.Store(ModId);
                // A copy, so later Set calls do not change a list already returned.
                return store != null ? new List<string>(store.Data.Keys) : new List<string>();
            }
        }
    }
}
