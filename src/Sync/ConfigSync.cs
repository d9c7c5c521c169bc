/*
 * Registers mod config files under an id, sends the host's values to clients as snapshots, and
 * handles single-value edits from admins. The server sends the full snapshot when a player joins,
 * either before or after the peer info depending on the client's version, and Tick rebroadcasts
 * configs marked dirty. A client either applies an arriving snapshot at once or holds it until the
 * server's mod list is known or the player spawns. The first applied snapshot marks every config
 * ready. While server values are in force, the Save patches write the player's own values to the
 * file through the thread-static _saving marker. Session end finishes pending edits and restores
 * local values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

using Runeskald.Admin;
using Runeskald.Compat;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Net;
using Runeskald.Pure;
using Runeskald.UI;
using UnityEngine;

namespace Runeskald.Sync {
  //Syncs registered mod configs from the server to clients and handles admin edits of single entries.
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
  public static class ConfigSync {
    /// <summary>
    /// Channel names registered in InitModule. Snapshots and edit answers go from server to client,
    /// and edits go from client to server.
    /// </summary>
    private const string SnapshotChannel = "runeskald/config";
    private const string EditChannel = "runeskald/config-edit";
    private const string EditResultChannel = "runeskald/config-edit-result";
    /// <summary>
    /// Timeout used by TrackImplicitEdit, for edits sent without an answer handler.
    /// </summary>
    private const float ImplicitEditTimeoutSeconds = 10f;
    /// <summary>
    /// 80 * 1024 = 81920 bytes. It is the message limit of the edit and answer channels, and
    /// RequestEdit checks it before sending, so an oversized edit throws locally instead of going
    /// out.
    /// </summary>
    private const int EditMaxBytes = 80 * 1024;

    /// <summary>
    /// Ordinal comparison, so ids that differ only in case are separate configs.
    /// </summary>
    private static readonly Dictionary<string, ModConfig> Mods =
      new Dictionary<string, ModConfig>(StringComparer.Ordinal);
    /// <summary>
    /// Registration order, used by Configs, the views and the report; Mods gives lookup by id.
    /// </summary>
    private static readonly List<ModConfig> Order = new List<ModConfig>();
    /// <summary>
    /// Pending edit requests keyed by config, section and key. Failures of answer handlers are
    /// logged instead of propagating.
    /// </summary>
    internal static readonly EditTracker Edits = new EditTracker {
      CallbackError = e => Log.Error("A config edit answer handler failed: " + e)
    };

    private static Channel _snapshots;
    private static Channel _edits;
    private static Channel _editResults;
    internal static bool Applying;
    /// <summary>
    /// Set by the first Apply of a session; later snapshots count as updates.
    /// </summary>
    private static bool _snapshotReceived;
    /// <summary>
    /// Whether held snapshots were applied before the local player spawned; only the report reads
    /// it.
    /// </summary>
    private static bool _beforeWorld;
    private static bool _holding;
    /// <summary>
    /// A set, so several changes to one mod between Ticks give one broadcast of that mod.
    /// </summary>
    private static readonly HashSet<ModConfig> Dirty = new HashSet<ModConfig>();
    private static readonly List<ConfigSnapshot> Held = new List<ConfigSnapshot>();
    /// <summary>
    /// Peers that got the snapshot in SendPeerInfoPrefix, so PeerInfoPostfix does not send it a
    /// second time.
    /// </summary>
    private static readonly HashSet<NetPeer> SentFirst = new HashSet<NetPeer>();
    /// <summary>
    /// Problems from ApplyServer, kept until the world exists and then shown once and cleared.
    /// </summary>
    private static readonly List<string> Unusable = new List<string>();

    /// <summary>
    /// A copy of Order, so later registrations do not change a list a caller already holds.
    /// </summary>
    public static IList<ModConfig> Configs => new List<ModConfig>(Order).AsReadOnly();
    public static event Action<ConfigEditAnswer> EditAnswered;
    private static bool ClientValuesFinal => ConfigReadiness.ClientReady(
      ModCompat.IsServerModsKnown, ModCompat.ServerRunsRuneskald,
      _snapshotReceived, Session.LocalPlayerHasSpawned);

    //Registers a plugin's config for syncing; registering the same id again returns the existing one.
    public static ModConfig For(BaseUnityPlugin plugin) {
      if (plugin == null) throw new ArgumentNullException(nameof(plugin));
      // The plugin's GUID is the sync id.
      return For(plugin.Info.Metadata.GUID, plugin.Config);
    }

    public static ModConfig For(string id, ConfigFile file) {
      if (string.IsNullOrEmpty(id)) throw new ArgumentException("id is empty");
      if (file == null) throw new ArgumentNullException(nameof(file));
      // The same id with the same file returns the existing config; the same id with another file
      // throws.
      if (Mods.TryGetValue(id, out var existing)) {
        if (!ReferenceEquals(existing.File, file))
          throw new InvalidOperationException(
            "Config sync id '" + id + "' is already used for another config file");
        return existing;
      }
      var mc = new ModConfig(id, file);
      Mods[id] = mc;
      Order.Add(mc);
      // A client whose values are not final yet gets MarkReady later from OnServerModsKnown, Apply
      // or OnLocalPlayerSpawned.
      if (Session.IsServer) mc.MarkReady(); //no server step comes
      else if (Session.IsClient && ClientValuesFinal) mc.MarkReady(); //the client's values are already final
      return mc;
    }

    internal static void InitModule() {
      _snapshots = RuneNet.Register(SnapshotChannel, OnSnapshot, new ChannelOptions {
        Direction = ChannelDirection.ServerToClient
      });
      _edits = RuneNet.Register(EditChannel, OnEdit, new ChannelOptions {
        Direction = ChannelDirection.ClientToServer, AdminOnly = true, MaxMessageBytes = EditMaxBytes
      });
      _editResults = RuneNet.Register(EditResultChannel, OnEditResult, new ChannelOptions {
        Direction = ChannelDirection.ServerToClient, MaxMessageBytes = EditMaxBytes
      });
      var specs = new List<PatchSpec> {
        PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) },
          PatchKind.Postfix, typeof(ConfigSync), nameof(PeerInfoPostfix), Priority.Normal),
        PatchSpec.Of(typeof(ZNet), "SendPeerInfo", new[] { typeof(ZRpc), typeof(string) },
          PatchKind.Prefix, typeof(ConfigSync), nameof(SendPeerInfoPrefix), Priority.Normal),
        PatchSpec.Of(typeof(ZNet), "OnDestroy", null, PatchKind.Postfix, typeof(ConfigSync), nameof(OnSessionEnd), Priority.Normal),
        PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes, PatchKind.Prefix, typeof(ConfigSync), nameof(SavePrefix), Priority.Normal),
        PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes, PatchKind.Finalizer, typeof(ConfigSync), nameof(SaveFinalizer), Priority.Normal),
        PatchSpec.Of(typeof(ConfigEntryBase), "GetSerializedValue", Type.EmptyTypes, PatchKind.Postfix, typeof(ConfigSync), nameof(SerializedValuePostfix), Priority.Normal)
      };
      // If patching fails, the channels stay registered but the mod-list and disconnect handlers
      // are never subscribed.
      if (!Patches.Apply("Sync", specs)) return;
      ModCompat.ServerModsKnown += OnServerModsKnown;
      // Drops the peer so a later join is checked afresh and the set does not hold departed peers.
      RuneNet.PeerDisconnected += p => { SentFirst.Remove(p); };
    }

    //Writing a file whose mod has the server's values in force: remembers that mod for the entries being written.
    private static void SavePrefix(ConfigFile __instance) {
      // Cleared first so a marker from an earlier save of another file does not carry over. The
      // first mod found that uses this file and has server values marks the save.
      _saving = null;
      foreach (var mc in Mods.Values)
        if (ReferenceEquals(mc.File, __instance) && mc.HasServerValues) { _saving = mc; return; }
    }

    //Clears the marker also when the write fails.
    private static Exception SaveFinalizer(Exception __exception) {
      _saving = null;
      return __exception;
    }

    /// <summary>
    /// One marker per thread, so serialization on other threads during a save is not rewritten.
    /// </summary>
    [ThreadStatic] private static ModConfig _saving;

    //Writing the file: the file holds the player's value, not the server's one.
    private static void SerializedValuePostfix(ConfigEntryBase __instance, ref string __result) {
      var mc = _saving;
      // Only entries of the file being saved are rewritten; any other GetSerializedValue call
      // passes through.
      if (mc == null || !ReferenceEquals(__instance.ConfigFile, mc.File)) return;
      try {
        // If TextToSave throws, the error is logged and the entry keeps the text
        // GetSerializedValue produced.
        // Every id joined to this file with server values is asked; each passes on entries not its own.
        foreach (var m in Mods.Values)
          if (ReferenceEquals(m.File, mc.File) && m.HasServerValues) __result = m.TextToSave(__instance, __result);
      } catch (Exception e) {
        Log.Error(mc.Id + ": could not keep the player's value of " + __instance.Definition + " in the file: " + e.Message);
      }
    }

    //On the server the configs are ready when the session starts.
    internal static void OnSessionStarted() {
      // Pending broadcasts and arrival state of an earlier session are dropped before each mod's
      // SessionStarted.
      Dirty.Clear();
      ResetArrival();
      // Loops over a copy because adding to a Dictionary while enumerating it throws, and a called
      // method could register a config.
      foreach (var mc in new List<ModConfig>(Mods.Values)) mc.SessionStarted();
      if (!Session.IsServer) return;
      foreach (var mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
    }

    //Knowing the server's mod list can make the client's values final.
    private static void OnServerModsKnown() {
      if (!Session.IsClient || !ClientValuesFinal) return;
      foreach (var mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
    }

    internal static void OnLocalPlayerSpawned() {
      // Held snapshots are applied first, so the MarkReady below finds server values already in
      // force.
      ApplyHeld();
      ShowUnusable(); //messages held until the world exists
      // Once spawned, every config is marked ready even if no snapshot came.
      foreach (var mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
    }

    //Sends the config before the join answer to clients whose version takes it first.
    private static void SendPeerInfoPrefix(ZNet __instance, ZRpc rpc) {
      if (!__instance.IsServer()) return;
      try {
        var peer = RuneNet.Find(rpc);
        // Sends early only to a connected peer whose Runeskald version takes the config before the
        // join answer.
        if (peer == null || !peer.Peer.IsReady() ||
            !JoinOrder.ConfigFirst(ModCompat.ClientRuneskaldVersion(peer))) return;
        _snapshots.Send(peer, new ZPackage(WriteSnapshots(Mods.Values)), true);
        // If anything above throws, the peer is not added here, so PeerInfoPostfix sends the
        // snapshot after the join answer instead.
        SentFirst.Add(peer);
      } catch (Exception e) {
        Log.Error("Sending the config before the join answer failed; it is sent after it: " + e);
      }
    }

    //Clients that did not get the config before the join answer get it after it.
    private static void PeerInfoPostfix(ZNet __instance, ZRpc rpc) {
      if (!__instance.IsServer()) return;
      var peer = RuneNet.Find(rpc);
      // Sends the snapshot of every mod to a ready peer that did not get it before the join
      // answer.
      if (peer == null || !peer.Peer.IsReady() || SentFirst.Contains(peer)) return;
      _snapshots.Send(peer, new ZPackage(WriteSnapshots(Mods.Values)), true);
    }

    internal static int Count => Mods.Count;

    internal static void MarkDirty(ModConfig mc) {
      // Clients never record dirty configs, so Tick never broadcasts from a client.
      if (RuneNet.IsServer) Dirty.Add(mc);
    }

    internal static void Tick() {
      // Edit timeouts advance on every call, even when nothing is dirty.
      Edits.Tick(NetPeer.Now);
      if (Dirty.Count == 0) return;
      var changed = new List<ModConfig>(Dirty);
      // Cleared before the server check, so the set cannot grow while the role changes.
      Dirty.Clear();
      if (!RuneNet.IsServer) return;
      // Sends nothing when every changed mod has no entries, since WriteSnapshots would skip them
      // all.
      if (!changed.Exists(m => m.Count > 0)) return;
      _snapshots.BroadcastToRemote(new ZPackage(WriteSnapshots(changed)));
    }

    private static byte[] WriteSnapshots(IEnumerable<ModConfig> mods) {
      var snapshots = new List<ConfigSnapshot>();
      // Works on a copy so the caller's collection can change during the loop.
      foreach (var mc in new List<ModConfig>(mods)) {
        if (mc.Count == 0) continue;
        try {
          var snapshot = mc.Snapshot();
          // Each snapshot is encoded alone as a test. A mod that fails is logged and left out, so
          // with mods A, B and C where B throws, the payload holds A and C.
          ConfigCodec.WriteSnapshots(new List<ConfigSnapshot> { snapshot });
          snapshots.Add(snapshot);
        }
        catch (Exception e) { Log.Error(mc.Id + ": config not synced, its values cannot be sent: " + e.Message); }
      }
      return ConfigCodec.WriteSnapshots(snapshots);
    }

    private static void OnSnapshot(NetPeer from, ZPackage pkg) {
      // An unreadable payload is logged and dropped without changing any state.
      if (!ConfigCodec.TryReadSnapshots(pkg.GetArray(), out var snapshots, out var why)) {
        Log.Warn("Unreadable config from the server: " + why);
        return;
      }
      //Before the server's mod list is known and the player has spawned, the config is held and applied later.
      if (!ModCompat.IsServerModsKnown && !Session.LocalPlayerHasSpawned && Patches.IsActive("Compat")) {
        // Several snapshots arriving before release are applied later in their arrival order.
        Held.AddRange(snapshots);
        _holding = true;
        return;
      }
      Apply(snapshots);
    }

    internal static void ApplyHeld() {
      if (!_holding) return;
      // Flag and list are cleared before applying, so a throwing Apply does not replay the same
      // snapshots.
      _holding = false;
      var snapshots = new List<ConfigSnapshot>(Held);
      Held.Clear();
      try {
        _beforeWorld = !Session.LocalPlayerHasSpawned;
        Apply(snapshots);
        Log.Info("The server's config (" + snapshots.Count + " mods) is in force" +
                 (_beforeWorld ? " before the world is built." : "."));
      }
      catch (Exception e) { Log.Error("Applying the server's config failed: " + e); }
    }

    private static void Apply(List<ConfigSnapshot> snapshots) {
      foreach (var snapshot in snapshots) {
        // Snapshots for ids not registered here are skipped.
        if (!Mods.TryGetValue(snapshot.ModGuid, out var mc)) continue; //the mod may not be loaded
        var problem = mc.ApplyServer(snapshot);
        if (problem == null) continue;
        // A non-null problem means ApplyServer left this mod's values unchanged; the problem is
        // kept for ShowUnusable.
        Log.Warn(problem + " All current values of this mod stay in force.");
        Unusable.Add(problem);
      }
      if (Session.LocalPlayerHasSpawned) ShowUnusable(); //otherwise the messages wait for the world
      if (_snapshotReceived) return;
      _snapshotReceived = true;
      // Only the first snapshot of a session marks all configs ready.
      foreach (var mc in new List<ModConfig>(Mods.Values)) mc.MarkReady();
    }

    private static void ShowUnusable() {
      if (Unusable.Count == 0) return;
      // With 3 problems this reads "The server's config of 3 mods cannot be used here", followed
      // by one console line per problem.
      GameMessages.Center((Unusable.Count == 1 ? "The server's config of 1 mod" : "The server's config of " + Unusable.Count + " mods")
                          + " cannot be used here. Details: console (F5) and log.");
      foreach (var line in Unusable) GameMessages.Console("Runeskald: " + line + " Install the server's version of this mod.");
      Unusable.Clear();
    }

    /// <summary>
    /// Used at both session start and end, so no held snapshot, early-send mark or message crosses
    /// sessions.
    /// </summary>
    private static void ResetArrival() {
      _snapshotReceived = false;
      _beforeWorld = false;
      _holding = false;
      Held.Clear();
      SentFirst.Clear();
      Unusable.Clear();
    }

    //Edits: a client sends one entry value, the server applies it and answers the sender.
    private static void OnEdit(NetPeer from, ZPackage pkg) {
      // Runs on the server; the channel takes only admin messages from clients.
      if (!ConfigCodec.TryReadEdit(pkg.GetArray(), out var configId, out var value, out var why)) {
        Log.Warn("Unreadable config edit from " + from + ": " + why);
        return;
      }
      string valueInForce = "";
      // An unknown config id answers UnknownEntry, with an empty value in force.
      var result = Mods.TryGetValue(configId, out var mc)
        ? mc.ApplyAdminEdit(from, value, out valueInForce)
        : ConfigEditResult.UnknownEntry;
      // Answers only a still-connected sender that EditResultRules allows, given whether it is
      // local and its Runeskald version.
      if (_editResults == null || !from.IsConnected ||
          !EditResultRules.ShouldSend(from.IsLocal, ModCompat.ClientRuneskaldVersion(from))) return;
      try {
        _editResults.Send(from, new ZPackage(AdminCodec.WriteEditResult(
          configId, value.Section, value.Key, result, valueInForce)), true);
      } catch (Exception e) { Log.Warn("Could not answer a config edit of " + configId + ": " + e.Message); }
    }

    private static void OnEditResult(NetPeer from, ZPackage pkg) {
      if (!AdminCodec.TryReadEditResult(pkg.GetArray(), out var configId, out var section, out var key,
                                        out var result, out var inForce, out var why)) {
        Log.Warn("Unreadable config edit answer from the server: " + why);
        return;
      }
      //A refusal is logged unless handlers took the answer
      int answered = Edits.Answer(EditTracker.Key(configId, section, key), result, inForce);
      if (answered < 2 && result != ConfigEditResult.Ok && result != ConfigEditResult.Unchanged)
        Log.Warn("The server refused your change of " + configId + " " + section + "/" + key + ": " + result +
                 (string.IsNullOrEmpty(inForce) ? "" : " (value in force: " + inForce + ")") + ".");
      var answer = new ConfigEditAnswer { ConfigId = configId, Section = section, Key = key,
                                          Result = result, ValueInForce = inForce };
      // Raised for every readable answer, whether or not a tracked request matched it.
      SafeEvents.Invoke(EditAnswered, answer, "ConfigSync.EditAnswered");
    }

    //The UI and rule code compose edits privately, unlike a public code caller, which gets the admin check and the answer handler.
    internal static void SendEdit(ModConfig mc, ConfigValue value) { SendEdit(mc.Id, value); }
    internal static void SendEdit(string configId, ConfigValue value) {
      _edits.SendToServer(new ZPackage(ConfigCodec.WriteEdit(configId, value)));
    }

    //Waits for the server's answer to an edit sent without a handler.
    internal static void TrackImplicitEdit(string configId, ConfigValue value) {
      if (RuneNet.ServerPeer == null) return; //nothing answers a request without a server
      // Tracked with no handler, so the answer is only logged or passed to EditAnswered.
      Edits.Add(EditTracker.Key(configId, value.Section, value.Key),
                NetPeer.Now, ImplicitEditTimeoutSeconds, null);
    }

    //Asks the server, with the server's own rules, to set one entry value. onAnswer, if given, gets the answer.
    public static void RequestEdit(string configId, string section, string key, string value,
                                   Action<ConfigEditResult, string> onAnswer = null,
                                   float timeoutSeconds = 10) {
      if (string.IsNullOrEmpty(configId)) throw new ArgumentException("configId is empty");
      if (key == null) throw new ArgumentNullException(nameof(key));
      var features = AdminQueries.CurrentFeatures();
      // When edits are not allowed, or the edit channel is not registered, onAnswer is called at
      // once with the refusal and a null value.
      if (!features.Edit || _edits == null) {
        var refusal = features.Edit ? ConfigEditResult.NotConnected : features.EditRefusal;
        if (onAnswer != null) { try { onAnswer(refusal, null); } catch (Exception e) { Log.Error("A config edit answer handler failed: " + e); } }
        return;
      }
      // A null section or value is sent as an empty string, and the tracking key uses that empty
      // section too.
      var composed = new ConfigValue(section ?? "", key, value ?? "");
      var payload = ConfigCodec.WriteEdit(configId, composed);
      if (payload.Length > EditMaxBytes) throw new ArgumentException(
        "The edit of " + configId + " " + composed.Section + "/" + key + " is " + payload.Length +
        " bytes, over the " + EditMaxBytes + " byte limit", nameof(value));
      //told right away: there is no server to send to, and no answer would ever come
      if (RuneNet.ServerPeer == null) {
        if (onAnswer != null) { try { onAnswer(ConfigEditResult.NotConnected, null); } catch (Exception e) { Log.Error("A config edit answer handler failed: " + e); } }
        return;
      }
      // Tracking is added before sending, so the answer finds its request; timeoutSeconds defaults
      // to 10.
      Edits.Add(EditTracker.Key(configId, composed.Section, key),
                NetPeer.Now, timeoutSeconds, onAnswer);
      _edits.SendToServer(new ZPackage(payload));
    }

    //The view of all synced configs.
    internal static ConfigView BuildView() {
      // BuildView and BuildLocalView differ only in the flag passed to DescribeView; both keep
      // registration order.
      var view = new ConfigView();
      foreach (var mc in new List<ModConfig>(Order)) view.Mods.Add(mc.DescribeView(false));
      return view;
    }

    internal static ConfigView BuildLocalView() {
      var view = new ConfigView();
      foreach (var mc in new List<ModConfig>(Order)) view.Mods.Add(mc.DescribeView(true));
      return view;
    }

    //The rules report.
    internal static void DescribeForReport(ReportDocument d) {
      d.Line("Synced configs", Order.Count);
      if (Session.IsClient) d.Line("Server config", !_snapshotReceived ? "none received"
                                     : _beforeWorld ? "in force before the world was built"
                                     : "in force after the join");
      foreach (var mc in new List<ModConfig>(Order)) {
        d.Line("  " + mc.Id + ": ready " + mc.IsReady + ", server values " + mc.UsingServerValues +
               ", locked " + mc.IsLocked + ", entries " + mc.Count);
        foreach (var e in mc.DescribeView(true).Entries) {
          // A SyncedValue entry is shown by key alone; other entries show section/key.
          var rule = e.SyncedValue ? "value" : e.ServerOnly ? "ServerOnly" : "ServerEnforced";
          var local = ReportText.ShowValue(e.Kind, e.LocalValue);
          var server = e.HasServerValue ? ReportText.ShowValue(e.Kind, e.Value) : "(none)";
          // The host always shows server values. A client shows "server" only for an entry that
          // has a server value in a locked mod.
          var value = RuneNet.IsServer ? "server (this game)" :
            e.HasServerValue && mc.IsLocked ? "server" : "local";
          d.Line("    " + (e.SyncedValue ? e.Key : e.Section + "/" + e.Key) + " [" + rule + "] local " + local +
                 ", server " + server + ", in force: " + value);
        }
      }
    }

    private static void OnSessionEnd() {
      // Pending edit handlers get Ended instead of waiting for their timeout.
      Edits.Reset(ConfigEditResult.Ended);
      Dirty.Clear();
      ResetArrival();
      foreach (var mc in new List<ModConfig>(Mods.Values)) {
        // Each mod gets its local values back before SessionEnded runs.
        mc.RestoreLocal();
        mc.SessionEnded();
      }
    }
  }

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

        /// <returns>null when applied, else why the pack was refused (nothing changed)</returns>
        internal string ApplyServer(ConfigSnapshot s)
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
                        return Id + ": server value of synced value '" + v.Key
                            + "' is not a " + sv.ValueType.Name + ".";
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
                    return Id + ": server value of " + v.Section + "/" + v.Key + " is not a "
                        + it.Entry.SettingType.Name + " (" + ex.Message + ").";
                }

                // The range check uses this player's AcceptableValues. One value outside them
                // refuses the whole pack.
                var av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
                if (av != null && !av.IsValid(value))
                {
                    return Id + ": server value '" + v.Value + "' of " + v.Section + "/" + v.Key
                        + " is outside its allowed range.";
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
            return null;
        }

        internal ConfigEditResult ApplyAdminEdit(NetPeer from, ConfigValue v, out string inForce)
        {
            Item it;
            inForce = "";
            // Runs on the server. Unknown entries are dropped without a log, and only entries
            // joined as Free accept edits.
            if (!_items.TryGetValue(new ConfigDefinition(v.Section, v.Key), out it)) return ConfigEditResult.UnknownEntry;
            inForce = it.Entry.GetSerializedValue();

            if (it.Mode != SyncMode.Free)
            {
                Log.Warn(Id + ": " + from + " tried to change server-only "
                    + v.Section + "/" + v.Key + "; refused.");
                return ConfigEditResult.ServerOnly;
            }

            object value;
            try
            {
                value = TomlTypeConverter.ConvertToValue(v.Value, it.Entry.SettingType);
            }
            catch (Exception)
            {
                Log.Warn(Id + ": bad value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                return ConfigEditResult.BadValue;
            }

            // Same range rule as ApplyServer, using the server's own AcceptableValues.
            var av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
            if (av != null && !av.IsValid(value))
            {
                Log.Warn(Id + ": out-of-range value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                return ConfigEditResult.OutOfRange;
            }

            Log.Info(Id + ": admin " + from + " set " + v.Section + "/" + v.Key + " = " + v.Value);
            // Written without Applying, so OnSettingChanged on the server marks the config dirty
            // and the next Tick broadcasts the new value. SaveOnConfigSet is left as it is.
            if (Equals(it.Entry.BoxedValue, value)) return ConfigEditResult.Unchanged;
            it.Entry.BoxedValue = value; // SettingChanged → send back
            inForce = it.Entry.GetSerializedValue();
            return ConfigEditResult.Ok;
        }

        /// <summary>
        /// This config's entries and values; the view for other games (local false) leaves out
        /// the ServerOnly entries.
        /// </summary>
        internal ModConfigView DescribeView(bool local)
        {
            var view = new ModConfigView { Id = Id };
            foreach (var it in _items.Values)
            {
                if (!local && it.Mode == SyncMode.ServerOnly) continue;
                view.Entries.Add(new ConfigEntryView {
                    Section = it.Entry.Definition.Section, Key = it.Entry.Definition.Key, Kind = it.Entry.SettingType,
                    LocalValue = it.HasLocal ? TomlTypeConverter.ConvertToString(it.LocalValue, it.Entry.SettingType) : it.Entry.GetSerializedValue(),
                    Value = it.ServerValue, HasServerValue = it.ServerValue != null, ServerOnly = it.Mode == SyncMode.ServerOnly });
            }
            foreach (var v in _values.Values)
                view.Entries.Add(new ConfigEntryView {
                    Section = ValueSection, Key = v.Name, Kind = v.ValueType, LocalValue = v.Serialize(),
                    Value = _hasServerValues ? v.Serialize() : null, HasServerValue = _hasServerValues, SyncedValue = true });
            return view;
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
            // saves from losing it. The lock entry, when the server sent one, and locked entries go
            // on to be undone.
            if (it.ServerValue == null || (it.Entry != _lock && !_serverLocked))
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

    /// <summary>
    /// How an entry is synced: ServerEnforced entries take the server's value and are read-only
    /// while locked, ServerOnly entries are set on the server alone, and Free entries an admin
    /// may edit from a client.
    /// </summary>
    public enum SyncMode { ServerEnforced, ServerOnly, Free }
}
