/*
 * Keeps registered config files matching the server while a player is connected, and puts the
 * player's own values back afterwards. ConfigSync is the static hub. It holds one ModConfig per id
 * and sends a pack of every non-empty ModConfig to each peer whose info the server has just
 * handled. Tick rebroadcasts any config marked dirty, and on a client each snapshot received goes
 * to the matching ModConfig's ApplyServer. ModConfig keeps the player's value before overwriting
 * an entry, marks tags read-only while locked, undoes or forwards local edits, and restores
 * everything when the session ends. The shared Applying flag and a switched-off SaveOnConfigSet
 * stop these writes from counting as user edits, and the save patches make the file keep the
 * player's own text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Runeskald.Compat;
using Runeskald.Core;
using Runeskald.Net;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Sync
{
    /// <summary>
    /// Keeps a server's settings the same on every player's game.
    ///
    /// A mod joins it once: hand over the config file it defines its
    /// settings in (or its own lock setting), and say how values need
    /// changing. Joining is two lines:
    ///
    ///     ConfigSync.For(this).Add(eitr);
    ///     ConfigSync.For(this).Add(fog, SyncMode.Free).SetLockEntry(_lock);
    ///
    /// After that, the settings box gives their value up to the
    /// server. They stay read-only while the server is using them.
    /// Anything it does not know about, or is not using, stays on the
    /// player's machine.
    ///
    /// The whole balance has to match, so the server's whole file is
    /// copied to every player who joins. A mod that wants it can add
    /// its own numbers as well, with AddValue.
    /// </summary>
    public static class ConfigSync
    {
        /// <summary>
        /// Registered in InitModule: snapshots only go from server to client, and edits only go
        /// from client to server.
        /// </summary>
        private const string SnapshotChannel = "runeskald/config";
        private const string EditChannel = "runeskald/config-edit";

        /// <summary>
        /// Both are null until InitModule runs, and every send below uses them, so InitModule has
        /// to run before any session traffic.
        /// </summary>
        private static Channel _snapshots;
        private static Channel _edits;

        /// <summary>True while we are changing the file ourselves, so
        /// our own change is not sent back as a player's edit.</summary>
        internal static bool Applying;

        /// <summary>
        /// Registered configs by id, compared ordinally, so ids that differ only in case are
        /// separate. Nothing here ever removes an entry, so a ModConfig lasts as long as the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, ModConfig> Mods =
            new Dictionary<string, ModConfig>(StringComparer.Ordinal);

        /// <summary>
        /// Configs whose snapshot goes out on the next Tick. Only the server fills it, through
        /// MarkDirty, and it is cleared at session start and end. Because it is a set, many changes
        /// to one config in the same frame send one copy.
        /// </summary>
        private static readonly HashSet<ModConfig> Dirty = new HashSet<ModConfig>();

        /// <summary>True on a player, once their (server) values are
        /// settled enough to be what the file means — see
        /// ConfigReadiness for the ways there.</summary>
        private static bool ClientValuesFinal =>
            ConfigReadiness.ClientReady(
                ModCompat.IsServerModsKnown, ModCompat.ServerRunsRuneskald,
                _snapshotReceived, Session.LocalPlayerHasSpawned);

        /// <summary>True once the server's values have arrived in this
        /// session.</summary>
        private static bool _snapshotReceived;

        /// <summary>Which config's disk file is being saved right now,
        /// for the two short moments around it.</summary>
        [ThreadStatic]
        private static ModConfig _saving;

        /// <summary>Joins with the plugin's own id and config file.</summary>
        public static ModConfig For(BaseUnityPlugin plugin)
        {
            // The plugin's GUID is the id, so repeated calls from one plugin return the same
            // ModConfig.
            if (plugin == null) throw new ArgumentNullException("plugin");
            return For(plugin.Info.Metadata.GUID, plugin.Config);
        }

        /// <summary>
        /// Join config under this id. Joining the same id against the
        /// same file later just gives that back; another file is
        /// refused. Adding a setting is one line:
        ///
        ///     ConfigSync.For(Info.Metadata.GUID, Config).Add(fog);
        /// </summary>
        public static ModConfig For(string id, ConfigFile file)
        {
            // Both arguments are checked before the lookup, so a repeat call with a bad argument
            // still throws.
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("id is empty");
            if (file == null) throw new ArgumentNullException("file");

            ModConfig mc;
            // Joining is idempotent per id: the same file object gives back the existing config. A
            // different ConfigFile object throws, compared by reference and not by path.
            if (Mods.TryGetValue(id, out mc))
            {
                if (!object.ReferenceEquals(mc.File, file)) throw new InvalidOperationException(
                    "Config sync id '" + id + "' is already used for another config file");

                return mc;
            }

            mc = new ModConfig(id, file);
            Mods[id] = mc;

            // A new config starts out waiting. The server opens it at once, and a client opens it
            // only if its values are already settled. Otherwise OnSessionStarted,
            // OnServerModsKnown, OnSnapshot or OnLocalPlayerSpawned opens it later.
            if (Session.IsServer) mc.MarkReady();
            // Anyone else waits until their (server) values are settled.
            else if (Session.IsClient && ClientValuesFinal) mc.MarkReady();

            return mc;
        }

        /// <summary>
        /// Registers both channels and then installs the patches. If Patches.Apply returns false,
        /// the ServerModsKnown handler is never hooked, so a client is opened only by a snapshot, a
        /// session start or a spawn.
        /// </summary>
        internal static void InitModule()
        {
            _snapshots = RuneNet.Register(SnapshotChannel, OnSnapshot,
                new ChannelOptions { Direction = ChannelDirection.ServerToClient });

            // Only admins' edits are accepted, and an edit message may be at most 80 × 1024 =
            // 81,920 bytes.
            _edits = RuneNet.Register(EditChannel, OnEdit,
                new ChannelOptions
                {
                    Direction = ChannelDirection.ClientToServer,
                    AdminOnly = true,
                    MaxMessageBytes = 80 * 1024
                });

            // Everything that copies or restores a file's text is
            // patched, in one list.
            if (!Patches.Apply("Sync", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo",
                    new Type[] { typeof(ZRpc), typeof(ZPackage) },
                    PatchKind.Postfix, typeof(ConfigSync), "PeerInfoPostfix", 400),
                PatchSpec.Of(typeof(ZNet), "OnDestroy", null,
                    PatchKind.Postfix, typeof(ConfigSync), "OnSessionEnd", 400),
                // BepInEx's own save, which rewrites the file for every
                // change: what it writes is first made what a player's
                // file always says.
                PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes,
                    PatchKind.Prefix, typeof(ConfigSync), "SavePrefix", 400),
                PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes,
                    PatchKind.Finalizer, typeof(ConfigSync), "SaveFinalizer", 400),
                // The value each entry is written with: while it is the
                // server's, the file keeps showing the player's own
                // number.
                PatchSpec.Of(typeof(ConfigEntryBase), "GetSerializedValue", Type.EmptyTypes,
                    PatchKind.Postfix, typeof(ConfigSync), "SerializedValuePostfix", 400)
            }, null)) return;

            ModCompat.ServerModsKnown += OnServerModsKnown;
        }

        // ----------------------------------------------------------
        // Making sure a player's own file still says what it said
        // ----------------------------------------------------------

        private static void SavePrefix(ConfigFile __instance)
        {
            // Reset first, so a save of a file that is unregistered or has no server values leaves
            // every serialized value as BepInEx wrote it.
            _saving = null;

            // The first registered config on this file that holds server values is used for the
            // whole save.
            foreach (ModConfig mc in Mods.Values)
            {
                if (object.ReferenceEquals(mc.File, __instance) && mc.HasServerValues)
                {
                    _saving = mc;
                    return;
                }
            }
        }

        /// <summary>
        /// A finalizer runs whether or not Save threw, so _saving never outlives one save.
        /// Returning the exception unchanged passes it on to the caller.
        /// </summary>
        private static Exception SaveFinalizer(Exception __exception)
        {
            _saving = null;
            return __exception;
        }

        private static void SerializedValuePostfix(ConfigEntryBase __instance, ref string __result)
        {
            // _saving is thread-static, so a save on another thread does not pick up this one's
            // config. Entries of other files keep BepInEx's text.
            ModConfig mc = _saving;
            if (mc == null || !object.ReferenceEquals(__instance.ConfigFile, mc.File)) return;

            // The text written comes from TextToSave. If that throws, the text BepInEx produced
            // stays in place.
            try
            {
                __result = mc.TextToSave(__instance, __result);
            }
            catch (Exception ex)
            {
                // Better the server's number in the file than no file
                // being written.
                Log.Error(mc.Id + ": could not keep the player's value of " + __instance.Definition
                    + " in the file: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs when a session starts. It drops pending broadcasts and the received flag and tells
        /// each config's gate a session began. On the server it then opens every gate.
        /// </summary>
        internal static void OnSessionStarted()
        {
            Dirty.Clear();
            _snapshotReceived = false;

            // A copy is iterated, so code run from here that calls For and adds to Mods cannot
            // break the loop.
            foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.SessionStarted();

            if (Session.IsServer)
            {
                // MarkReady runs waiting callbacks, which may register new configs, which is why a
                // copy of Mods is looped over.
                foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
                return;
            }

            // The answer (yes or no) may have come in while the local
            // world was being loaded, before this; settled still means
            // ready. While it has not come in, waits.
            if (ClientValuesFinal)
                foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
        }

        /// <summary>The "does the server have Runeskald" answer just
        /// became known. No Runeskald on the server means no snapshot
        /// arrives, and config must still be allowed to save to disk.
        /// With a snapshot in flight, the snapshot itself will
        /// decide.</summary>
        private static void OnServerModsKnown()
        {
            // Only clients wait for this answer. On the server, or with no session, nothing
            // happens.
            if (!Session.IsClient) return;
            if (!ClientValuesFinal) return;

            // Whether the answer was yes or no, ClientValuesFinal decides whether waiting can end
            // now or must go on until a snapshot arrives.
            foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
        }

        /// <summary>Local player is part of the world: nothing waits
        /// any longer, even if the server's answer about Runeskald was
        /// lost in the login exchange.</summary>
        internal static void OnLocalPlayerSpawned()
        {
            // Opens every gate no matter what is known about the server, so saving can never stay
            // blocked once the player is in the world.
            foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
        }

        private static void PeerInfoPostfix(ZNet __instance, ZRpc rpc)
        {
            // Runs after the game has handled a peer's info. Only the server sends, and only to a
            // peer RuneNet knows that is already ready.
            if (!__instance.IsServer()) return;

            var peer = RuneNet.Find(rpc);
            // The pack goes with guaranteed delivery, because a joining player depends on it to
            // settle its values. It covers every registered config, not only the dirty ones.
            if (peer == null || !peer.Peer.IsReady()) return;

            // Everything in the server's files: it is all one balance.
            _snapshots.Send(peer,
                new ZPackage(WriteSnapshots(Mods.Values)), guaranteed: true);
        }

        /// <summary>
        /// Number of registered configs, empty ones included.
        /// </summary>
        internal static int Count { get { return Mods.Count; } }

        /// <summary>What to hand over now, once things stop changing.</summary>
        internal static void MarkDirty(ModConfig mc)
        {
            // Does nothing on a client: players never broadcast snapshots, and their changes go
            // through SendEdit.
            if (RuneNet.IsServer) Dirty.Add(mc);
        }

        /// <summary>
        /// Sends at most one pack per call, covering every config marked since the last call.
        /// </summary>
        internal static void Tick()
        {
            // Only when something changed, never once a frame.
            if (Dirty.Count == 0) return;

            // Copied and cleared before the pack is built, so anything marked while building waits
            // for the next Tick instead of being wiped.
            var send = new List<ModConfig>(Dirty);
            Dirty.Clear();

            // If every dirty config is empty, nothing is sent, and their marks are already
            // dropped.
            if (RuneNet.IsServer)
            {
                // Only the files with something to say.
                if (send.Exists(delegate(ModConfig m) { return m.Count > 0; }))
                    _snapshots.BroadcastToRemote(
                        new ZPackage(WriteSnapshots(send)), null, guaranteed: false);
            }
        }

        /// <summary>A file with nothing to hand over is left out of the
        /// pack.</summary>
        private static byte[] WriteSnapshots(IEnumerable<ModConfig> mods)
        {
            // Each config is first encoded alone as a test. Only those that encode are kept, and
            // then all kept ones are encoded together. Example: with three configs where the
            // second's Snapshot or encoding throws, the pack holds the first and third, and the
            // second is logged.
            var snaps = new List<ConfigSnapshot>();

            foreach (ModConfig mc in new List<ModConfig>(mods))
            {
                // Empty configs are left out, so a client never receives an entry for them and
                // keeps its local values.
                if (mc.Count == 0) continue;

                try
                {
                    ConfigSnapshot snap = mc.Snapshot();

                    // Proven before the file is counted as sent: a value
                    // that cannot be written down must not spoil the
                    // whole pack.
                    ConfigCodec.WriteSnapshots(new List<ConfigSnapshot> { snap });
                    snaps.Add(snap);
                }
                catch (Exception ex)
                {
                    Log.Error(mc.Id + ": config not synced, its values cannot be sent: " + ex.Message);
                }
            }

            // Even when every config was skipped, an empty list still goes to the codec, and its
            // result is what gets sent.
            return ConfigCodec.WriteSnapshots(snaps);
        }

        private static void OnSnapshot(NetPeer from, ZPackage pkg)
        {
            List<ConfigSnapshot> snaps;
            string reason;

            // An unreadable pack is dropped whole and does not set _snapshotReceived, so nothing
            // is applied or released by it.
            if (!ConfigCodec.TryReadSnapshots(pkg.GetArray(), out snaps, out reason))
            {
                Log.Warn("Unreadable config from the server: " + reason);
                return;
            }

            foreach (ConfigSnapshot s in snaps)
            {
                ModConfig mc;
                // Snapshots for ids not registered here are ignored. A registered config the
                // server did not include keeps its local values, and HasServerValues stays false
                // for it.
                if (Mods.TryGetValue(s.ModGuid, out mc)) mc.ApplyServer(s);
            }

            // Now we know what is on the server: the files (and the
            // other mods' patches waiting for it) may go on.
            if (!_snapshotReceived)
            {
                // Only the first pack in a session opens every gate, including configs it held
                // nothing for. Later broadcasts apply values without this step.
                _snapshotReceived = true;
                foreach (ModConfig mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
            }
        }

        private static void OnEdit(NetPeer from, ZPackage pkg)
        {
            string modId;
            ConfigValue v;
            string reason;

            // A malformed edit is logged with its sender and dropped.
            if (!ConfigCodec.TryReadEdit(pkg.GetArray(), out modId, out v, out reason))
            {
                Log.Warn("Unreadable config edit from " + from + ": " + reason);
                return;
            }

            ModConfig mc;
            // Edits for unknown ids are dropped without a log. The sender's admin status is not
            // checked here; the channel was registered with AdminOnly.
            if (!Mods.TryGetValue(modId, out mc)) return;

            // ApplyAdminEdit checks the mode and the range before anything is written.
            mc.ApplyAdminEdit(from, v);
        }

        /// <summary>On a client: "change this", sent to the server.</summary>
        internal static void SendEdit(ModConfig mc, ConfigValue value)
        {
            // Sent without guaranteed delivery. OnSettingChanged puts the local entry back right
            // after this call, so the new value shows only when the server rebroadcasts it.
            _edits.SendToServer(
                new ZPackage(ConfigCodec.WriteEdit(mc.Id, value)), guaranteed: false);
        }

        private static void OnSessionEnd()
        {
            // Pending broadcasts and the received flag belong to the session that ended.
            Dirty.Clear();
            _snapshotReceived = false;

            // Put the players' own numbers back, so nothing about this
            // server is left to be shown.
            foreach (ModConfig mc in new List<ModConfig>(Mods.Values))
            {
                // Values are put back before the gate is told the session ended.
                mc.RestoreLocal();
                mc.SessionEnded();
            }
        }
    }

    /// <summary>What one config file joined for, on this machine.</summary>
    public sealed class ModConfig
    {
        /// <summary>
        /// Fixed for the object's lifetime. File is the object compared by reference in For, Add,
        /// TextToSave and the save patches.
        /// </summary>
        public readonly string Id;
        public readonly ConfigFile File;

        /// <summary>
        /// The section every synced value of every mod uses, so synced
        /// values never mix with the mod's own settings.
        /// </summary>
        internal const string ValueSection = "\u0001value";

        /// <summary>
        /// Per-entry state. ServerValue, HasLocal and LocalValue are set together in ApplyServer
        /// and cleared together in RestoreLocal.
        /// </summary>
        private sealed class Item
        {
            public ConfigEntryBase Entry;
            public SyncMode Mode;

            /// <summary>The server's value, once we know it; null when
            /// the server is not running this mod.</summary>
            public string ServerValue;

            /// <summary>The player's own number, kept so the file is
            /// never given the server's in its place and nothing is
            /// left behind if the session ends.</summary>
            public bool HasLocal;
            /// <summary>
            /// Boxed as the entry's setting type, and only meaningful while HasLocal is true.
            /// </summary>
            public object LocalValue;

            /// <summary>Tag flags we marked "ReadOnly" ourselves, while
            /// we are using the server's value, and what they were, so
            /// they can be given back (see SetReadOnly).</summary>
            public List<KeyValuePair<object, MemberInfo>> ReadOnlyFlags;
            /// <summary>
            /// Parallel to ReadOnlyFlags by index: element i is the value the i-th flagged member
            /// had before it was set to true.
            /// </summary>
            public List<object> ReadOnlyOriginal;
        }

        /// <summary>
        /// Keyed by the entry's section and key. A second Add with the same definition is ignored,
        /// so the first mode stays.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, Item> _items =
            new Dictionary<ConfigDefinition, Item>();

        /// <summary>Other-mod values, keyed by the name the mod gave.</summary>
        private readonly Dictionary<string, SyncedValueBase> _values =
            new Dictionary<string, SyncedValueBase>(StringComparer.Ordinal);

        /// <summary>
        /// Holds WhenReady callbacks until MarkReady releases them. ConfigSync tells it when
        /// sessions start and end.
        /// </summary>
        private readonly ReadyGate _gate = new ReadyGate();

        /// <summary>Fires each time the server's values land here.
        /// bool: this is the first time in the session.</summary>
        public event Action<bool> Synchronized;

        /// <summary>Fires when config may be saved to disk again:
        /// values settled if there is a server, and ready at once where
        /// this machine is the server. A callback added later runs at
        /// once (see WhenReady).</summary>
        public event Action Ready;

        public bool IsReady { get { return _gate.IsReady; } }

        /// <summary>
        /// Run this once config is ready: at once if it already is,
        /// otherwise as soon as it becomes ready.
        /// </summary>
        public void WhenReady(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");

            // If TryQueue refuses because the gate is already open, the action runs now on the
            // calling thread through SafeEvents.
            if (!_gate.TryQueue(action))
                SafeEvents.Invoke(action, "ModConfig.WhenReady(" + Id + ")");
        }

        internal void MarkReady()
        {
            // When the gate hands back no list, nothing runs. Otherwise the queued actions run
            // first and Ready fires after them.
            List<Action> waiting = _gate.MarkReady();
            if (waiting == null) return;

            foreach (Action a in waiting) SafeEvents.Invoke(a, "ModConfig.WhenReady(" + Id + ")");
            SafeEvents.Invoke(Ready, "ModConfig.Ready(" + Id + ")");
        }

        internal void SessionStarted() { _gate.SessionStarted(); }

        internal void SessionEnded() { _gate.SessionEnded(); }

        internal ModConfig(string id, ConfigFile file)
        {
            Id = id;
            File = file;

            // Every change to any entry in the file reaches OnSettingChanged, which filters down
            // to joined entries. Nothing here unsubscribes it, since a ModConfig is never removed.
            File.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Joined entries plus AddValue values. A config with a count of zero is left out of every
        /// snapshot and never broadcast.
        /// </summary>
        internal int Count { get { return _items.Count + _values.Count; } }

        /// <summary>
        /// A number of this mod's own, handed over to the server:
        /// every player is told what the server's is, and it cannot
        /// be changed by a player.
        ///
        ///     static SyncedValue&lt;float&gt; Weight;
        ///     Weight = ConfigSync.For(Info.Metadata.GUID, Config)
        ///                        .AddValue("runeskald.weight", 1.0f);
        ///
        /// The type must be one BepInEx config can convert to text.
        /// What it means belongs to the mod.
        /// </summary>
        public SyncedValue<T> AddValue<T>(string name, T defaultValue)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty");
            // The type is checked when the value is added, so a value that could never be written
            // to text fails then and not while a snapshot is being built.
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException(typeof(T).Name
                    + " cannot be synced; use a type BepInEx config supports");

            SyncedValueBase existing;
            // Asking again with the same name and the same T returns the same object. With another
            // T it throws, even if that type could be converted.
            if (_values.TryGetValue(name, out existing))
            {
                var ok = existing as SyncedValue<T>;
                if (ok == null) throw new InvalidOperationException(
                    "Synced value '" + name + "' of " + Id + " already exists with another type");

                return ok;
            }

            var v = new SyncedValue<T>(this, name, defaultValue);
            _values[name] = v;
            // On a running server this makes the next Tick rebroadcast, so players already
            // connected learn of a value added late.
            ConfigSync.MarkDirty(this);
            return v;
        }

        /// <summary>One of our synced values was set: the server then
        /// sends the file on.</summary>
        internal void ValueChanged()
        {
            // On a client MarkDirty does nothing, so setting a value there sends nothing.
            ConfigSync.MarkDirty(this);
        }

        /// <summary>True while the server's values are in force.</summary>
        public bool UsingServerValues { get { return _hasServerValues; } }

        /// <summary>True while the values in force are the server's,
        /// and the server locked them: the settings box then refuses
        /// any change.</summary>
        public bool IsLocked
        {
            // Before server values arrive, the config is locked unless a lock entry exists and is
            // off locally. Example: no lock entry gives true, and a local lock of false gives
            // false. Afterwards the answer is the Locked flag from the last snapshot.
            get
            {
                // Before it is known, nobody may change what might
                // turn out to be the server's numbers.
                if (!_hasServerValues) return _lock == null || _lock.Value;
                return _serverLocked;
            }
        }

        /// <summary>
        /// _serverLocked and _hasServerValues are set in ApplyServer and cleared in RestoreLocal.
        /// </summary>
        private ConfigEntry<bool> _lock;
        private bool _serverLocked;
        private bool _hasServerValues;

        /// <summary>
        /// Joins a setting of this config. Returns the config, so
        /// joining is one line per setting:
        ///
        ///     ConfigSync.For(this).Add(eitr);
        ///     ConfigSync.For(this).Add(fog, SyncMode.Free).SetLockEntry(_lock);
        ///
        /// ServerEnforced is the default: the server's number is the
        /// game's number and players only see it.
        /// </summary>
        public ModConfig Add(ConfigEntryBase entry, SyncMode mode = SyncMode.ServerEnforced)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            // Entries from another ConfigFile object are refused, because snapshots, saves and
            // change events only look at this file's entries.
            if (!object.ReferenceEquals(entry.ConfigFile, File))
                throw new ArgumentException(entry.Definition
                    + " belongs to another config file");

            // A repeat Add keeps the first mode. For example, SetLockEntry on an entry already
            // added as Free leaves it Free.
            if (!_items.ContainsKey(entry.Definition))
            {
                _items[entry.Definition] = new Item { Entry = entry, Mode = mode };

                // A setting added after the values are already out is
                // told to players already connected too.
                ConfigSync.MarkDirty(this);
            }

            return this;
        }

        /// <summary>
        /// Every entry whose tags carry IsAdminOnly, joined with one
        /// mode:
        ///
        ///     ConfigSync.For(this).AddAdminOnlyTagged();
        /// </summary>
        public ModConfig AddAdminOnlyTagged(SyncMode mode = SyncMode.ServerEnforced)
        {
            // Only entries already defined in the file are looked at, so entries bound later are
            // not joined by this call.
            foreach (ConfigDefinition key in File.Keys)
            {
                ConfigEntryBase e = File[key];
                if (e == null) continue;

                // Each match goes through Add, so it also marks the config dirty.
                if (TagFlag(e, "IsAdminOnly")) Add(e, mode);
            }

            return this;
        }

        /// <summary>
        /// The entry that tells whether the server is locking; it is
        /// joined as ServerOnly, so its value is sent too.
        /// </summary>
        public ModConfig SetLockEntry(ConfigEntry<bool> lockEntry)
        {
            // Passing null clears the lock entry, which makes the config count as locked again. An
            // entry joined earlier stays joined.
            _lock = lockEntry;
            if (lockEntry != null) Add(lockEntry, SyncMode.ServerOnly);
            return this;
        }

        internal ConfigSnapshot Snapshot()
        {
            // Built on the server from the live entry values.
            var s = new ConfigSnapshot
            {
                ModGuid = Id,
                // With no lock entry: always locked (server decides).
                Locked = _lock == null || _lock.Value
            };

            // Each entry's current value is written with TomlTypeConverter for its setting type,
            // under its own section and key.
            foreach (Item it in _items.Values)
                s.Values.Add(new ConfigValue(
                    it.Entry.Definition.Section, it.Entry.Definition.Key,
                    TomlTypeConverter.ConvertToString(it.Entry.BoxedValue, it.Entry.SettingType)));

            // AddValue values go under ValueSection with their name as the key, which is how
            // ApplyServer tells them apart from entries.
            foreach (SyncedValueBase v in _values.Values)
                s.Values.Add(new ConfigValue(ValueSection, v.Name, v.Serialize()));

            return s;
        }

        internal void ApplyServer(ConfigSnapshot s)
        {
            // Two passes: every value is parsed and checked first, and only if all pass is
            // anything written. A bad pack therefore changes no entry and fires no event.
            var values = new List<KeyValuePair<Item, object>>();
            var mine = new List<KeyValuePair<SyncedValueBase, object>>();

            foreach (ConfigValue v in s.Values)
            {
                if (v.Section == ValueSection)
                {
                    // Ours. One whose name the mod no longer has is
                    // nobody's: from an older version, to ignore.
                    SyncedValueBase sv;
                    // Names not added here are skipped, not refused.
                    if (!_values.TryGetValue(v.Key, out sv)) continue;

                    object mv;
                    if (!sv.TryParse(v.Value, out mv))
                    {
                        // One bad value and all is refused: the server
                        // writes them as one pack, so this is a broken
                        // pack, not a number out of range.
                        Log.Warn(Id + ": server value of synced value '" + v.Key
                            + "' is not a " + sv.ValueType.Name + "; keeping all current values.");
                        return;
                    }

                    mine.Add(new KeyValuePair<SyncedValueBase, object>(sv, mv));
                    continue;
                }

                Item it;
                // Entries the server sends that this player never joined are skipped, not refused.
                if (!_items.TryGetValue(new ConfigDefinition(v.Section, v.Key), out it)) continue;

                object value;
                try
                {
                    value = TomlTypeConverter.ConvertToValue(v.Value, it.Entry.SettingType);
                }
                catch (Exception ex)
                {
                    // One bad value and all is refused: the server
                    // writes them as one pack, so this is a broken
                    // pack, not a number out of range.
                    Log.Warn(Id + ": server value of " + v.Section + "/" + v.Key + " is not a "
                        + it.Entry.SettingType.Name + " (" + ex.Message + "); keeping all current values.");
                    return;
                }

                // The range check uses this player's AcceptableValues. One value outside them
                // refuses the whole pack.
                var av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
                if (av != null && !av.IsValid(value))
                {
                    Log.Warn(Id + ": server value '" + v.Value + "' of " + v.Section + "/" + v.Key
                        + " is outside its allowed range; keeping all current values.");
                    return;
                }

                values.Add(new KeyValuePair<Item, object>(it, value));
            }

            // Read before _hasServerValues is set below, so Synchronized gets true only on the
            // first pack since the last RestoreLocal.
            bool firstTime = !_hasServerValues;
            // Saving and change handling are switched off around the writes, and both are restored
            // in finally even if a setter throws.
            var wasSaving = File.SaveOnConfigSet;

            ConfigSync.Applying = true;
            File.SaveOnConfigSet = false;

            try
            {
                _serverLocked = s.Locked;

                foreach (KeyValuePair<Item, object> kv in values)
                {
                    Item it = kv.Key;

                    // LocalValue is captured only once per session, so a later pack cannot record
                    // the earlier server value as the player's. Example: local 1.5, first pack
                    // 2.0, second pack 3.0, and LocalValue stays 1.5.
                    if (!it.HasLocal)
                    {
                        it.LocalValue = it.Entry.BoxedValue;
                        it.HasLocal = true;
                    }

                    // Stored as text converted back from the parsed value. OnSettingChanged parses
                    // this text to undo a local change.
                    it.ServerValue = TomlTypeConverter.ConvertToString(kv.Value, it.Entry.SettingType);

                    // Locked (and the lock itself): the server's value
                    // is used on this machine, not only seen.
                    if (_serverLocked || it.Entry == _lock) it.Entry.BoxedValue = kv.Value;
                    else it.Entry.BoxedValue = it.LocalValue; // the free setting this machine kept

                    // The lock entry is never made read-only. Other entries are read-only exactly
                    // while the server locks. Unlocked entries keep LocalValue in force but still
                    // record ServerValue.
                    SetReadOnly(it, _serverLocked && it.Entry != _lock);
                }

                _hasServerValues = true;
            }
            finally
            {
                File.SaveOnConfigSet = wasSaving;
                ConfigSync.Applying = false;
            }

            // Outside the guard: the mod's own code runs here.
            foreach (KeyValuePair<SyncedValueBase, object> kv in mine) kv.Key.ApplyServer(kv.Value);

            // Synchronized fires on every pack that passes the checks, and MarkReady follows it.
            SafeEvents.Invoke(Synchronized, firstTime, "ModConfig.Synchronized(" + Id + ")");
            MarkReady();
        }

        internal void ApplyAdminEdit(NetPeer from, ConfigValue v)
        {
            Item it;
            // Runs on the server. Unknown entries are dropped without a log, and only entries
            // joined as Free accept edits.
            if (!_items.TryGetValue(new ConfigDefinition(v.Section, v.Key), out it)) return;

            if (it.Mode != SyncMode.Free)
            {
                Log.Warn(Id + ": " + from + " tried to change server-only "
                    + v.Section + "/" + v.Key + "; refused.");
                return;
            }

            object value;
            try
            {
                value = TomlTypeConverter.ConvertToValue(v.Value, it.Entry.SettingType);
            }
            catch (Exception)
            {
                Log.Warn(Id + ": bad value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                return;
            }

            // Same range rule as ApplyServer, using the server's own AcceptableValues.
            var av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
            if (av != null && !av.IsValid(value))
            {
                Log.Warn(Id + ": out-of-range value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                return;
            }

            Log.Info(Id + ": admin " + from + " set " + v.Section + "/" + v.Key + " = " + v.Value);
            // Written without Applying, so OnSettingChanged on the server marks the config dirty
            // and the next Tick broadcasts the new value. SaveOnConfigSet is left as it is.
            it.Entry.BoxedValue = value; // SettingChanged → send back
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Writes this code makes under Applying are ignored here.
            if (ConfigSync.Applying || e == null || e.ChangedSetting == null) return;

            Item it;
            if (!_items.TryGetValue(e.ChangedSetting.Definition, out it)) return;

            // On the server every change to a joined entry is rebroadcast, whether it came from an
            // admin edit or the host's own settings.
            if (Runeskald.Net.RuneNet.IsServer)
            {
                // Any of ours: re-send the file.
                ConfigSync.MarkDirty(this);
                return;
            }

            // On a player: before the server's values arrive, a change
            // is the player's own.
            if (!_hasServerValues) return;

            // Unlocked entries, and entries the server sent nothing for (ServerValue null), stay
            // the player's own. Recording the new value in LocalValue keeps RestoreLocal and later
            // saves from losing it. The lock entry and locked entries go on to be undone.
            if (it.Entry != _lock && (!_serverLocked || it.ServerValue == null))
            {
                // Not locked: the player's own value is kept.
                if (it.HasLocal) it.LocalValue = it.Entry.BoxedValue;
                return;
            }

            // The rejected value as text, sent to the server when this player may edit.
            string shown = TomlTypeConverter.ConvertToString(it.Entry.BoxedValue, it.Entry.SettingType);

            // Example: an admin on a Free entry under a lock changes 2.0 to 3.0. 3.0 is sent, the
            // entry goes back to 2.0 here, and it shows 3.0 once the server rebroadcasts.
            if (it.Mode == SyncMode.Free
                && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                // An admin may change it: send it in, then undo it
                // here; the server's answer brings it back.
                ConfigSync.SendEdit(this, new ConfigValue(it.Entry.Definition.Section, it.Entry.Definition.Key, shown));
            }
            else
            {
                Log.Info(Id + ": " + it.Entry.Definition + " is set by the server; local change undone.");
            }

            // The undo runs under Applying so it does not come back into this handler, and with
            // saving off so the undo itself is not written.
            var wasSaving = File.SaveOnConfigSet;
            ConfigSync.Applying = true;
            File.SaveOnConfigSet = false;

            try
            {
                it.Entry.BoxedValue = TomlTypeConverter.ConvertToValue(it.ServerValue, it.Entry.SettingType);
            }
            finally
            {
                File.SaveOnConfigSet = wasSaving;
                ConfigSync.Applying = false;
            }
        }

        internal bool HasServerValues { get { return _hasServerValues; } }

        /// <summary>What a save to disk is to hold for this entry.
        /// While the server's values are in force, that is the
        /// player's own number (see ConfigSaveRules); what BepInEx
        /// would write is the fallback.</summary>
        internal string TextToSave(ConfigEntryBase entry, string inForce)
        {
            Item it;
            // Entries not joined here, or a different entry object with the same definition, keep
            // the text BepInEx produced.
            if (!_items.TryGetValue(entry.Definition, out it) || it.Entry != entry) return inForce;

            // The player's own value is made into text with TomlTypeConverter for the entry's
            // setting type. Without a kept value it is null.
            string own = it.HasLocal
                ? TomlTypeConverter.ConvertToString(it.LocalValue, entry.SettingType)
                : null;

            // ConfigSaveRules chooses between that text and inForce, based on whether server
            // values are in force and a local value exists.
            return ConfigSaveRules.TextToSave(inForce, _hasServerValues, it.HasLocal, own);
        }

        internal void RestoreLocal()
        {
            // Nothing happens unless server values are in force, so a second call changes nothing.
            if (!_hasServerValues) return;

            var wasSaving = File.SaveOnConfigSet;
            ConfigSync.Applying = true;
            File.SaveOnConfigSet = false;

            try
            {
                foreach (Item it in _items.Values)
                {
                    // Entries that never got a server value keep what they hold. All per-session
                    // fields are cleared so the next session captures LocalValue afresh.
                    if (it.HasLocal) it.Entry.BoxedValue = it.LocalValue;
                    SetReadOnly(it, false);
                    it.HasLocal = false;
                    it.LocalValue = null;
                    it.ServerValue = null;
                }
            }
            finally
            {
                File.SaveOnConfigSet = wasSaving;
                ConfigSync.Applying = false;
            }

            // Synced values are restored after the guard, the same order ApplyServer uses, so the
            // mod's own code runs outside Applying.
            foreach (SyncedValueBase v in _values.Values) v.RestoreLocal();

            // Cleared last, so mod code run by RestoreLocal above still sees UsingServerValues as
            // true.
            _hasServerValues = false;
            _serverLocked = false;
        }

        /// <summary>
        /// Marks the entry's tags "ReadOnly" while the server's locked
        /// value is in force, so the settings box shows it read-only;
        /// the original flags are remembered and given back when
        /// readOnly is false.
        /// </summary>
        private static void SetReadOnly(Item it, bool readOnly)
        {
            if (readOnly)
            {
                // A second locked pack keeps the originals saved the first time, instead of saving
                // the already-true flags as the originals.
                if (it.ReadOnlyFlags != null) return;   // already set for this sync

                it.ReadOnlyFlags = new List<KeyValuePair<object, MemberInfo>>();
                it.ReadOnlyOriginal = new List<object>();

                object[] tags = it.Entry.Description != null ? it.Entry.Description.Tags : null;
                // Without tags an empty list is still stored, so the early return above applies to
                // later packs.
                if (tags == null) return;

                foreach (object t in tags)
                {
                    if (t == null) continue;

                    // A tag counts if it has a public field named ReadOnly, or failing that such a
                    // property, of type bool or bool?. Other tags are left alone.
                    MemberInfo m = t.GetType().GetField("ReadOnly");
                    if (m == null) m = t.GetType().GetProperty("ReadOnly");
                    if (m == null) continue;

                    Type ft = m is FieldInfo ? ((FieldInfo)m).FieldType : ((PropertyInfo)m).PropertyType;
                    if (ft != typeof(bool) && ft != typeof(bool?)) continue;

                    it.ReadOnlyFlags.Add(new KeyValuePair<object, MemberInfo>(t, m));
                    // The original is read before true is written, so a tag that was already
                    // read-only gets true back when unlocked.
                    it.ReadOnlyOriginal.Add(Get(t, m));
                    Set(t, m, true);
                }

                return;
            }

            // Unlocking an entry that was never locked does nothing.
            if (it.ReadOnlyFlags == null) return;

            for (int i = 0; i < it.ReadOnlyFlags.Count; i++)
                Set(it.ReadOnlyFlags[i].Key, it.ReadOnlyFlags[i].Value, it.ReadOnlyOriginal[i]);

            // Cleared so the next lock records the originals again.
            it.ReadOnlyFlags = null;
            it.ReadOnlyOriginal = null;
        }

        private static object Get(object o, MemberInfo m)
        {
            if (m is FieldInfo) return ((FieldInfo)m).GetValue(o);
            // Properties are read with no index arguments.
            return ((PropertyInfo)m).GetValue(o, null);
        }

        private static void Set(object o, MemberInfo m, object v)
        {
            // A property without a setter is skipped. A failing setter is logged at debug level,
            // and the other flags are still handled.
            try
            {
                if (m is FieldInfo) ((FieldInfo)m).SetValue(o, v);
                else if (((PropertyInfo)m).CanWrite) ((PropertyInfo)m).SetValue(o, v, null);
            }
            catch (Exception ex)
            {
                Log.Debug("Could not set ReadOnly on a config tag: " + ex.Message);
            }
        }

        private static bool TagFlag(ConfigEntryBase entry, string name)
        {
            object[] tags = entry.Description != null ? entry.Description.Tags : null;
            if (tags == null) return false;

            foreach (object t in tags)
            {
                if (t == null) continue;

                // The field is tried first. If it is missing or null, a property of the same name
                // is tried. Only a boxed true counts, so members of other types named like this
                // are ignored.
                FieldInfo f = t.GetType().GetField(name);
                object v = f != null ? f.GetValue(t) : null;
                if (v == null)
                {
                    PropertyInfo pr = t.GetType().GetProperty(name);
                    if (pr != null) v = pr.GetValue(t, null);
                }

                if (v is bool && (bool)v) return true;
            }

            return false;
        }
    }

    /// <summary>One number a mod syncs on its own; the type says
    /// how it is written to text and read back.</summary>
    public abstract class SyncedValueBase
    {
        /// <summary>
        /// The ModConfig this value was added to through AddValue.
        /// </summary>
        internal readonly ModConfig Owner;

        /// <summary>The name the mod gave this value.</summary>
        public readonly string Name;

        public abstract Type ValueType { get; }

        /// <summary>
        /// The server's Serialize text is what a client's TryParse reads in ApplyServer, so the two
        /// must round-trip for the type.
        /// </summary>
        internal abstract string Serialize();

        /// <summary>False if the text is not a value of this type.</summary>
        internal abstract bool TryParse(string text, out object value);
        /// <summary>
        /// ApplyServer gets a value TryParse produced and runs after the entries are written.
        /// RestoreLocal runs at session end, after the entries are restored.
        /// </summary>
        internal abstract void ApplyServer(object value);
        internal abstract void RestoreLocal();

        /// <summary>
        /// The constructor is internal, so subclasses can only be made inside this assembly. Mods
        /// get instances through AddValue.
        /// </summary>
        internal SyncedValueBase(ModConfig owner, string name)
        {
            Owner = owner;
            Name = name;
        }
    }
}
