/*
 * Test helper: boots the plugin once per test run as the game would (a GameObject with
 * RuneskaldPlugin, whose Awake runs on AddComponent). Tests share the one boot because the
 * plugin's modules are static and their patches are applied once.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Runeskald.Tests {
    internal static class Host {
        private static RuneskaldPlugin _plugin;

        internal static RuneskaldPlugin Boot() {
            if (_plugin == null) _plugin = new GameObject("Runeskald").AddComponent<RuneskaldPlugin>();
            return _plugin;
        }
    }
}
