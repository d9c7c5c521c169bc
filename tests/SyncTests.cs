/*
 * Registers a mod's config with ConfigSync before any session and follows it into Host.World's
 * single-player session. For returns the same object for the same guid and file. A WhenReady
 * callback waits for the session and then runs once. One added after readiness runs at once. A
 * value added with AddValue keeps its default, with no server value in force.
 */
using System.IO;
using BepInEx.Configuration;
using Runeskald.Sync;
using Xunit;

namespace Runeskald.Tests {
    public class SyncTests {
        [Fact]
        public void AModsConfigIsRegisteredAndReadyOnceTheSessionRuns() {
            Host.Boot();
            var file = new ConfigFile(Path.Combine(Host.Root, "tests.sync.cfg"), false);
            var entry = file.Bind("General", "Runes", 3);
            var config = ConfigSync.For("tests.sync", file).Add(entry);
            Assert.Same(config, ConfigSync.For("tests.sync", file));
            var value = config.AddValue("Count", 7);
            int ready = 0;
            config.WhenReady(() => ready++);
            Assert.Equal(0, ready);
            // Disposing the Loaded session at the end of the block leaves the shared boot ready
            // for other tests.
            using (Host.World()) {
                Assert.True(config.IsReady);
                Assert.Equal(1, ready);
                Assert.Equal(7, value.Value);
                Assert.False(value.UsingServerValue);
                config.WhenReady(() => ready++);
                Assert.Equal(2, ready);
            }
        }
    }
}
