/*
 * Checks the plugin's pure rules without booting the game: session kinds, saved config text, the
 * byte codecs for config snapshots, edits and the hello message, the ready gate, command
 * admission, translation file names, hotkey clashes, key capture, the lookup index, skill ids,
 * peer gating and item keys. Every test here calls static rule methods or builds small state
 * objects and asserts their results directly. None of them touches Host, so they need no world and
 * can run in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Runeskald.Pure;
using Xunit;

namespace Runeskald.Tests {
    public class MoreRuleTests {
        [Fact]
        public void SessionKindAndSavedConfigTextFollowTheSession() {
            // A false first flag gives None whatever the rest are. With it true, a false second
            // flag gives Client. With the second true, a false third flag gives SinglePlayer. With
            // the third true, the fourth chooses DedicatedServer (true) or Host (false).
            Assert.Equal(SessionKind.None, SessionRules.Decide(false, true, true, true));
            Assert.Equal(SessionKind.Client, SessionRules.Decide(true, false, true, true));
            Assert.Equal(SessionKind.DedicatedServer, SessionRules.Decide(true, true, true, true));
            Assert.Equal(SessionKind.Host, SessionRules.Decide(true, true, true, false));
            Assert.Equal(SessionKind.SinglePlayer, SessionRules.Decide(true, true, false, false));
            // With the second argument true, the last text ("5") is the one saved. With it false,
            // the first text ("10") is saved instead.
            Assert.Equal("5", ConfigSaveRules.TextToSave("10", true, true, "5"));
            Assert.Equal("10", ConfigSaveRules.TextToSave("10", false, true, "5"));
        }

        [Fact]
        public void ConfigSnapshotsAndEditsRoundTripAndBadBytesAreRefused() {
            var snapshot = new ConfigSnapshot { ModGuid = "a.mod", Locked = true };
            snapshot.Values.Add(new ConfigValue("General", "Greeting", "Hi = there"));
            // The error is passed as the assertion message, so a failed read reports its reason.
            // The value holds " = " to show that a separator inside the text survives.
            Assert.True(ConfigCodec.TryReadSnapshots(ConfigCodec.WriteSnapshots(new[] { snapshot }), out var back, out var error), error);
            Assert.Equal("a.mod", back.Single().ModGuid);
            Assert.True(back[0].Locked);
            Assert.Equal("Hi = there", back[0].Values.Single().Value);
            // The edit is written with section "S", but only the guid, key and value are compared
            // after reading.
            Assert.True(ConfigCodec.TryReadEdit(ConfigCodec.WriteEdit("a.mod", new ConfigValue("S", "K", "V")), out var guid, out var edit, out error));
            Assert.Equal(("a.mod", "K", "V"), (guid, edit.Key, edit.Value));
            // Bytes that do not start like a snapshot are refused. So is a real snapshot cut to
            // its first ten bytes.
            Assert.False(ConfigCodec.TryReadSnapshots(new byte[] { 9, 9, 9 }, out _, out error));
            Assert.False(ConfigCodec.TryReadSnapshots(ConfigCodec.WriteSnapshots(new[] { snapshot }).Take(10).ToArray(), out _, out error));
        }

        [Fact]
        public void AReadyGateHoldsActionsUntilReadyAndCloseAgainForANewSession() {
            var gate = new ReadyGate();
            int ran = 0;
            Assert.True(gate.TryQueue(() => ran++));
            // MarkReady hands back the actions that were held, and here that is exactly one. After
            // that, TryQueue returns false and a second MarkReady returns null. The test only
            // counts the returned actions and never runs them, so ran stays 0.
            Assert.Single(gate.MarkReady());
            Assert.False(gate.TryQueue(() => ran++));
            Assert.Null(gate.MarkReady());
            // SessionStarted reopens the gate, so queuing succeeds again for the next session.
            gate.SessionStarted();
            Assert.True(gate.TryQueue(() => ran++));
        }

        [Fact]
        public void HelloRoundTripsAndBadInputIsRefused() {
            var hello = new Hello { HandshakeProtocol = HelloCodec.CurrentProtocol, LibraryVersion = SemVer.Parse("0.2.4") };
            hello.Mods.Add(new ModInfo("a.mod", "A", SemVer.Parse("1.2.3"), ModRequirement.ServerMustHave, VersionMatch.Major, SemVer.Parse("1.0.0")));
            Assert.True(HelloCodec.TryRead(HelloCodec.Write(hello), out var back, out var error), error);
            var mod = back.Mods.Single();
            // The tuple compares the library version and every mod field after the round trip. The
            // cast to SemVer? matches the nullable MinimumOtherVersion.
            Assert.Equal((SemVer.Parse("0.2.4"), "a.mod", ModRequirement.ServerMustHave, VersionMatch.Major, (SemVer?)SemVer.Parse("1.0.0")),
                (back.LibraryVersion, mod.Guid, mod.Requirement, mod.Match, mod.MinimumOtherVersion));
            // Empty input is refused. So is a valid message missing its last three bytes.
            Assert.False(HelloCodec.TryRead(new byte[0], out _, out error));
            var bytes = HelloCodec.Write(hello);
            Assert.False(HelloCodec.TryRead(bytes.Take(bytes.Length - 3).ToArray(), out _, out error));
        }

        [Fact]
        public void CommandsAreAdmittedOrRefusedByTheirNameAndAccess() {
            // A true second argument gives RefusedDuplicate before the predicate is used, which is
            // why null can be passed there. A false third argument gives Queued. Otherwise the
            // predicate decides: if it matches the name the result is RefusedGame, and if not it
            // is Accept.
            Assert.Equal(CommandAdmission.RefusedDuplicate, CommandAdmissionRules.Admit("x", true, false, null));
            Assert.Equal(CommandAdmission.Queued, CommandAdmissionRules.Admit("x", false, false, n => true));
            Assert.Equal(CommandAdmission.RefusedGame, CommandAdmissionRules.Admit("help", false, true, n => n == "help"));
            Assert.Equal(CommandAdmission.Accept, CommandAdmissionRules.Admit("x", false, true, n => n == "help"));
            Assert.False(CommandRules.Allowed(CommandAccess.AdminOnly, false));
            Assert.True(CommandRules.Allowed(CommandAccess.Anyone, false));
        }

        [Fact]
        public void TranslationFilesAreReadPerFormatAndLanguageNamesChecked() {
            // The format comes from the extension without regard to case. "yml" counts as Yaml,
            // and an unknown extension gives None.
            Assert.Equal(TranslationFormats.Format.Json, TranslationFormats.Of("Words.JSON"));
            Assert.Equal(TranslationFormats.Format.Yaml, TranslationFormats.Of("a.yml"));
            Assert.Equal(TranslationFormats.Format.None, TranslationFormats.Of("a.txt"));
            // Header returns the comma-split cells of the first line only.
            Assert.Equal(new[] { "key", "English", "German" }, TranslationFormats.Header("key,English,German\nx,y,z"));
            Assert.True(LanguageRules.IsValidName("Runic_2"));
            Assert.False(LanguageRules.IsValidName("Ru nic"));
            // Nearest maps a misspelt language name to the closest candidate. LanguageFromResource
            // takes the dotted segment just before the extension.
            Assert.Equal("German", LanguageRules.Nearest("Germn", new[] { "English", "German" }));
            Assert.Equal("German", TranslationNames.LanguageFromResource("Mod.Translations.German.json"));
        }

        [Fact]
        public void HotkeyClashesAreFoundBetweenModsAndWithTheGame() {
            // Name joins owner and key, so each binding has its own name even where keys repeat.
            BoundKey Key(string owner, string main, bool game = false, params string[] mods) =>
                new BoundKey { Owner = owner, Name = owner + main, Main = main, Modifiers = mods, ByGame = game };
            // F1 is bound by b, a and c, giving the pairs a/b, b/c and a/c. a's F2 stands alone.
            // a's Shift+F3 does not clash with b's plain F3, so modifiers count. c's E clashes
            // with the game's E. Both sides are sorted because the pair order is not fixed.
            var clashes = HotkeyRules.Conflicts(new[] {
                Key("b", "F1"), Key("a", "F1"), Key("a", "F2"), Key("a", "F3", false, "LeftShift"), Key("b", "F3"),
                Key("game", "E", true), Key("c", "E"), Key("c", "F1") });
            Assert.Equal(new[] { "a/b", "b/c", "a/c", "c/game" }.OrderBy(x => x),
                clashes.Select(p => p.Key.Owner + "/" + p.Value.Owner).OrderBy(x => x));
        }

        [Fact]
        public void AKeyCaptureIgnoresKeysAlreadyHeldAndEndsOnAMainKeyOrARelease() {
            // Q is already held at the first feed, so it is ignored even while still held.
            // LeftShift joining later counts as a modifier because the predicate accepts it. The
            // newly pressed R is the main key and ends the capture.
            var capture = new KeyCapture(false, k => k.StartsWith("Left"));
            Assert.Equal(CaptureResult.Waiting, capture.Feed(new[] { "Q" }));
            Assert.Equal(CaptureResult.Waiting, capture.Feed(new[] { "Q", "LeftShift" }));
            Assert.Equal(CaptureResult.Done, capture.Feed(new[] { "LeftShift", "R" }));
            Assert.Equal(("R", "LeftShift"), (capture.Main, capture.Modifiers.Single()));
            // A modifier pressed alone becomes the main key once every key is released.
            var modifierOnly = new KeyCapture(false, k => k.StartsWith("Left"));
            modifierOnly.Feed(new string[0]);
            modifierOnly.Feed(new[] { "LeftAlt" });
            Assert.Equal(CaptureResult.Done, modifierOnly.Feed(new string[0]));
            Assert.Equal("LeftAlt", modifierOnly.Main);
            // These captures get no predicate. After an empty first feed, Backspace clears the
            // binding and Escape cancels the capture.
            var cleared = new KeyCapture(false);
            cleared.Feed(new string[0]);
            Assert.Equal(CaptureResult.Cleared, cleared.Feed(new[] { "Backspace" }));
            var cancelled = new KeyCapture(false);
            cancelled.Feed(new string[0]);
            Assert.Equal(CaptureResult.Cancelled, cancelled.Feed(new[] { "Escape" }));
        }

        [Fact]
        public void ALookupIndexKeepsTheFirstOfANameAndRebuildsAfterInvalidate() {
            // Of the two entries named "a", the index keeps the first.
            var items = new List<KeyValuePair<string, string>> { new("a", "first"), new("a", "second") };
            var index = new LookupIndex<string>(() => items, null);
            Assert.True(index.TryGet("a", out var found));
            Assert.Equal("first", found);
            // The index caches what it built, so an item added later stays unseen until Invalidate
            // forces a rebuild.
            items.Add(new("b", "late"));
            Assert.False(index.TryGet("b", out _));
            index.Invalidate();
            Assert.True(index.TryGet("b", out found));
        }

        [Fact]
        public void SkillIdsStayOutOfTheGamesRangeAndAwayFromTakenIds() {
            // The id is worked out from the identifier alone, so the same text always yields the
            // same non-negative id.
            int id = SkillIds.FromIdentifier("tests.weaving");
            Assert.True(id >= 0);
            Assert.Equal(id, SkillIds.FromIdentifier("tests.weaving"));
            // Id 12 is refused for lying in the game's range. Id 5000 is refused when the map
            // gives it to b.mod, and is accepted (null) when no map is passed.
            Assert.Contains("game's own range", SkillIds.Problem(12, null, null));
            Assert.Contains("already used by b.mod", SkillIds.Problem(5000, new[] { 1 }, new Dictionary<int, string> { { 5000, "b.mod" } }));
            Assert.Null(SkillIds.Problem(5000, new[] { 1 }, null));
        }

        [Fact]
        public void APeerIsGatedUntilAcceptedOnlyOnAServer() {
            // With the first flag true, a peer passes only if the third or fourth flag is true.
            // With the first false and the second true, it passes even with both later flags
            // false.
            Assert.False(PeerGate.Allowed(true, false, false, false));
            Assert.True(PeerGate.Allowed(true, false, false, true));
            Assert.True(PeerGate.Allowed(true, false, true, false));
            Assert.True(PeerGate.Allowed(false, true, false, false));
        }

        [Fact]
        public void ItemKeysAreCheckedAndReadPerMod() {
            // A mod id holding '/' is refused with a message that quotes the character. Keys
            // returns only the keys under the "a/" prefix, with the prefix stripped, so "ab/k" is
            // left out.
            Assert.Contains("'/'", ItemKeyRules.CheckModId("a/b"));
            Assert.Equal(new[] { "k" }, ItemKeyRules.Keys("a", new Dictionary<string, string> { { "a/k", "1" }, { "ab/k", "2" } }));
        }
    }
}
