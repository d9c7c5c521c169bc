/*
 * Checks the mod's start-up and its messaging against a world opened by Host.World. After
 * Host.Boot every listed module must be active, and opening and then disposing the world must
 * raise each session event once, in order, and end with no session. A request channel on RuneNet
 * must answer within a few frames, and registering its name a second time must throw.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;
using Runeskald.Net;
using Runeskald.Pure;
using UnityEngine;
using Xunit;

namespace Runeskald.Tests {
    public class BootTests {
        [Fact]
        public void AwakeBootsTheModulesAndTheWorldDrivesTheSession() {
            Host.Boot();
            foreach (var module in new[] { "Session", "Net", "Compat", "Sync", "Content", "UI", "Commands", "UIMenu", "KeyHints", "MainMenu" })
                Assert.True(Patches.IsActive(module), Patches.Report());
            var events = new List<string>();
            Action<SessionKind> started = k => events.Add("started " + k);
            Action spawned = () => events.Add("spawned"), ended = () => events.Add("ended");
            Session.Started += started;
            Session.LocalPlayerSpawned += spawned;
            Session.Ended += ended;
            try {
                using (Host.World()) {
                    Assert.True(Session.IsServer && Session.HasLocalPlayer && Session.LocalIsAdmin);
                    Assert.False(Session.IsClient || Session.IsHeadless);
                    StandInLoop.Frame();
                    Game.StandInSpawnPlayer();
                }
                // Started comes as the world opens, spawned after StandInSpawnPlayer, and ended
                // when the using block disposes the world; Kind is back to None afterwards.
                Assert.Equal(new[] { "started SinglePlayer", "spawned", "ended" }, events);
                Assert.Equal(SessionKind.None, Session.Kind);
            } finally {
                Session.Started -= started;
                Session.LocalPlayerSpawned -= spawned;
                Session.Ended -= ended;
            }
        }

        [Fact]
        public void AChannelAnswersARequestAndATakenNameThrows() {
            var echo = RuneNet.RegisterRequests("tests/echo", (from, request) => {
                var answer = new ZPackage();
                answer.Write("echo " + request.ReadString());
                return answer;
            });
            Assert.Throws<InvalidOperationException>(() => RuneNet.Register("tests/echo", (from, message) => { }));
            using (Host.World()) {
                string reply = null;
                var request = new ZPackage();
                request.Write("rune");
                echo.RequestFromServer(request, (from, answer) => reply = answer.ReadString(), () => reply = "failed");
                // The answer arrives over frames: up to five frames run, stopping as soon as reply
                // is set, and a reply still null fails the assert.
                for (int i = 0; i < 5 && reply == null; i++) StandInLoop.Frame();
                Assert.Equal("echo rune", reply);
            }
        }
    }
}
