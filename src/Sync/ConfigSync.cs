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

namespace Runeskald.Sync {
  //Syncs registered mod configs from the server to clients and handles admin edits of single entries.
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
          PatchKind.Postfix, typeof(ConfigSync), nameof(PeerInfoPostfix), 400),
        PatchSpec.Of(typeof(ZNet), "SendPeerInfo", new[] { typeof(ZRpc), typeof(string) },
          PatchKind.Prefix, typeof(ConfigSync), nameof(SendPeerInfoPrefix), 400),
        PatchSpec.Of(typeof(ZNet), "OnDestroy", null, PatchKind.Postfix, typeof(ConfigSync), nameof(OnSessionEnd), 400),
        PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes, PatchKind.Prefix, typeof(ConfigSync), nameof(SavePrefix), 400),
        PatchSpec.Of(typeof(ConfigFile), "Save", Type.EmptyTypes, PatchKind.Finalizer, typeof(ConfigSync), nameof(SaveFinalizer), 400),
        PatchSpec.Of(typeof(ConfigEntryBase), "GetSerializedValue", Type.EmptyTypes, PatchKind.Postfix, typeof(ConfigSync), nameof(SerializedValuePostfix), 400)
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
      // first mod found that uses this file and has server values is taken.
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
        __result = mc.TextToSave(__instance, __result);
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
}
