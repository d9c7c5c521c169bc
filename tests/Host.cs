/*
 * Test helper: boots the plugin once per test run as the game would (a GameObject with
 * RuneskaldPlugin, whose Awake runs on AddComponent), its config and saves in a folder of its own.
 * Tests share the one boot because the plugin's modules are static and their patches are applied
 * once. Loaded loads the example's world (a single-player session) and runs the first frame, in
 * which the local player spawns; disposing it ends the session.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Runeskald.Tests {
    internal static class Host {
        private static RuneskaldPlugin _plugin;
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "runeskald-tests-" + Environment.ProcessId);

        internal static RuneskaldPlugin Boot() {
            if (_plugin == null) {
                Paths.GameRootPath = Root;
                Utils.StandInSaveDataPath = Path.Combine(Root, "savedata");
                _plugin = new GameObject("Runeskald").AddComponent<RuneskaldPlugin>();
            }
            return _plugin;
        }

        internal static Loaded World() {
            Boot();
            return new Loaded(RuneskaldExample.World.Load());
        }

        /// <summary>A mod's prefab, inactive as prefabs are.</summary>
        internal static GameObject Prefab(string name, params Type[] parts) {
            var go = new GameObject(name, parts);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            return go;
        }

        internal sealed class Loaded : IDisposable {
            internal readonly GameObject Scene;
            internal Loaded(GameObject scene) { Scene = scene; StandInLoop.Frame(); }
            public void Dispose() { UnityEngine.Object.DestroyImmediate(Scene); }
        }
    }
}
