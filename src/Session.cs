/*
 * Tracks which kind of game session this process is in and announces three moments: the session
 * starting, the local player's first spawn, and the session ending. Init patches ZNet's Awake and
 * OnDestroy and hooks the game's initial-spawn event. The Awake postfix classifies the session,
 * runs the network, mod-compatibility and config-sync start steps in that order, then raises
 * Started. The destroy postfix raises Ended and resets both static fields so the next session
 * starts clean. Every property reads only those fields, so they are meaningful only once ZNet has
 * woken.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Runeskald.Compat;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Net;
using Runeskald.Pure;
using Runeskald.Sync;
using UnityEngine;

namespace Runeskald {
    /// <summary>
    /// What kind of game this client is part of. It is detected once on ZNet.Awake.
    /// Anything that needs to know "are we running integrated or dedicated?" asks this
    /// class. Events fire through SafeEvents, so a subscriber that throws cannot break
    /// the others or the game.
    /// </summary>
    public static class Session {
        /// <summary>
        /// Stays None outside a session; IsActive and every Is* property derive from it.
        /// </summary>
        private static SessionKind _kind;
        /// <summary>
        /// Guards LocalPlayerSpawned so it fires at most once per session; it is cleared on both
        /// session start and session end.
        /// </summary>
        private static bool _spawned;

        /// <summary>Fires once when the session is known (a world is up or becomes up).</summary>
        public static event Action<SessionKind> Started;

        /// <summary>Fires once when the local player instance exists (never on a dedicated server).</summary>
        public static event Action LocalPlayerSpawned;

        /// <summary>Fires when the session tears down (ZNet destroyed: quit, return to menu, disconnect).</summary>
        public static event Action Ended;

        public static SessionKind Kind { get { return _kind; } }
        public static bool IsActive { get { return _kind != SessionKind.None; } }
        public static bool IsSinglePlayer { get { return _kind == SessionKind.SinglePlayer; } }
        /// <summary>Integrated host: a player here, and other players connected.</summary>
        public static bool IsHost { get { return _kind == SessionKind.Host; } }
        public static bool IsClient { get { return _kind == SessionKind.Client; } }
        public static bool IsDedicatedServer { get { return _kind == SessionKind.DedicatedServer; } }
        /// <summary>This process runs the world simulation.</summary>
        public static bool IsServer { get { return SessionRules.IsServer(_kind); } }
        /// <summary>False only on a headless dedicated server, where no player instance exists.</summary>
        public static bool HasLocalPlayer { get { return SessionRules.HasLocalPlayer(_kind); } }
        public static bool LocalPlayerHasSpawned { get { return _spawned; } }

        /// <summary>True when the local user may run admin commands: the server itself, or a host/admin on a client.</summary>
        public static bool LocalIsAdmin {
            get {
                // The server answers for itself without asking ZNet; elsewhere, a missing ZNet or
                // a throwing admin check both mean not admin.
                if (IsServer) return true;
                ZNet net = ZNet.instance;
                if (net == null) return false;
                try { return net.LocalPlayerIsAdminOrHost(); } catch (Exception) { return false; }
            }
        }

        /// <summary>True when the process runs without a display (dedicated server, CI).</summary>
        public static bool IsHeadless {
            // Either no graphics device or batch mode counts as headless; it is read fresh on each
            // call and feeds the session classification below.
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || Application.isBatchMode; }
        }

        internal static void Init() {
            // If the patches cannot be applied, the spawn handler is not hooked either, so none of
            // the three events ever fires.
            if (!Patches.Apply("Session", System.Linq.Enumerable.ToList(new[] {
                PatchSpec.Of(typeof(ZNet), "Awake", null, PatchKind.Postfix, typeof(Session), "ZNetAwakePostfix", Patches.FrameworkPriority),
                PatchSpec.Of(typeof(ZNet), "OnDestroy", null, PatchKind.Postfix, typeof(Session), "ZNetDestroyPostfix", 0)
            }), null)) return;
            Game.m_playerInitialSpawn += OnPlayerInitialSpawn;
        }

        private static void ZNetAwakePostfix(ZNet __instance) {
            bool dedicated = false;
            // If the query throws, dedicated stays false and the classification goes on with the
            // other inputs.
            try { dedicated = ZNet.IsOpenServer(); } catch (Exception) { }
            _kind = SessionRules.Decide(__instance != null, __instance != null && __instance.IsServer(), dedicated, IsHeadless);
            _spawned = false;
            Log.Info("Session started: " + _kind + ".");
            // Each consumer runs inside its own guard: a failure in one is recorded and the
            // others still happen.
            Step("network", delegate { RuneNet.OnSessionStarted(); });
            Step("mod compatibility", delegate { ModCompat.OnSessionStarted(); });
            Step("config sync", delegate { ConfigSync.OnSessionStarted(); });
            // Raised after the start steps, so subscribers run once networking, compatibility and
            // sync have already been told about the session.
            SafeEvents.Invoke(Started, _kind, "Session.Started");
        }

        private static void Step(string what, Action step) {
            try { step(); } catch (Exception ex) { Log.Error("Session start step '" + what + "' failed; the other steps still run: " + ex); }
        }

        private static void OnPlayerInitialSpawn() {
            // Only the first call in a session gets through; later ones return before any step or
            // event runs.
            if (_spawned) return;
            _spawned = true;
            Step("config sync spawn", delegate { ConfigSync.OnLocalPlayerSpawned(); });
            SafeEvents.Invoke(LocalPlayerSpawned, "Session.LocalPlayerSpawned");
        }

        private static void ZNetDestroyPostfix() {
            // With no started session there is nothing to end, so repeated destroys raise Ended
            // only once.
            if (_kind == SessionKind.None) return;
            // Raised before the reset so subscribers can still read Kind.
            SafeEvents.Invoke(Ended, "Session.Ended");
            Log.Info("Session ended: " + _kind + ".");
            _kind = SessionKind.None;
            _spawned = false;
        }
    }
}
