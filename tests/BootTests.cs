using System.Collections.Generic;
using Runeskald.Core;
using Runeskald.Pure;
using UnityEngine;
using Xunit;

namespace Runeskald.Tests {
    public class BootTests {
        [Fact]
        public void AwakeBootsTheModulesAndZNetAwakeStartsASinglePlayerSession() {
            Host.Boot();
            foreach (var module in new[] { "Session", "Net", "Sync", "Content", "UI", "Commands" })
                Assert.True(Patches.IsActive(module), Patches.Report());
            var kinds = new List<SessionKind>();
            Session.Started += kinds.Add;
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            try {
                Assert.Equal(new[] { SessionKind.SinglePlayer }, kinds);
                Assert.True(Session.IsServer);
            } finally {
                Session.Started -= kinds.Add;
                Object.DestroyImmediate(net.gameObject);
            }
            Assert.Equal(SessionKind.None, Session.Kind);
        }
    }
}
