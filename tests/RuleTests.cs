/*
 * Unit checks for pure helpers: version parsing, command-line splitting, fragmenting and
 * reassembling wire messages, the token bucket, mod compatibility, the key-value file codec,
 * gamepad chord text, hint and menu ordering, address parsing in StandInRules, and scrubbing
 * addresses from reports. Each test builds its inputs inline and asserts on the returned values.
 * None needs the game or Host.
 */
using System.Collections.Generic;
using System.Linq;
using Runeskald.Pure;
using Xunit;

namespace Runeskald.Tests {
    public class RuleTests {
        [Fact]
        public void SemVerReadsSuffixedAndShortVersionsAndComparesNumberByNumber() {
            // A missing patch number reads as 0, and a "+" suffix is dropped. Parts compare as
            // numbers, so 10 beats 9. An empty part and five parts are both refused.
            Assert.Equal(new SemVer(1, 2, 0), SemVer.Parse("1.2"));
            Assert.Equal(new SemVer(2, 4, 6), SemVer.Parse("2.4.6+ptb34"));
            Assert.True(SemVer.Parse("1.10.0") > SemVer.Parse("1.9.9"));
            SemVer v;
            Assert.False(SemVer.TryParse("1..2", out v));
            Assert.False(SemVer.TryParse("1.2.3.4.5", out v));
        }

        [Fact]
        public void CommandLineSplitsOnSpacesAndKeepsQuotedText() {
            // Runs of spaces produce no empty arguments.
            Assert.Equal(new[] { "give", "Iron Sword", "2" }, CommandLine.Split("give \"Iron Sword\"  2"));
            // Escaped quotes inside a quoted argument become literal quotes, and a bare "" yields
            // one empty argument.
            Assert.Equal(new[] { "say", "a \"b\"", "" }, CommandLine.Split("say \"a \\\"b\\\"\" \"\""));
            Assert.Empty(CommandLine.Split("   "));
        }

        [Fact]
        public void WireCutsABigMessageIntoFragmentsThatReassembleInAnyOrderAndRefusesBrokenFrames() {
            // With a 1000-byte fragment limit, 5000 random bytes need several frames. They are fed
            // in reverse order, and the reassembler still completes with the exact payload and the
            // request flag.
            var limits = new WireLimits { FragmentPayloadBytes = 1000 };
            var payload = new byte[5000];
            new System.Random(1).NextBytes(payload);
            var frames = Wire.Encode(Wire.ChannelHash("tests/data"), 9, 0, FrameFlags.Request, payload, limits);
            Assert.True(frames.Count > 1);
            var reassembler = new Reassembler(limits);
            AcceptResult result = default;
            foreach (var frame in Enumerable.Reverse(frames)) result = reassembler.Accept(frame, 0);
            Assert.Equal(AcceptStatus.Complete, result.Status);
            Assert.Equal(payload, result.Message.Payload);
            Assert.Equal(FrameFlags.Request, result.Message.Flags & FrameFlags.Request);
            // 5000 zero bytes fit in a single frame under the same limits, so the encoder shrinks
            // a payload this repetitive below the fragment size. Reusing the reassembler also
            // shows it is free after the earlier message completed.
            var plain = new byte[5000];
            var packed = Wire.Encode(1, 11, 0, FrameFlags.None, plain, limits);
            Assert.Single(packed);
            var unpacked = reassembler.Accept(packed[0], 0);
            Assert.Equal(plain, unpacked.Message.Payload);
            // Two stray bytes are rejected. So is the 5000-byte message once MaxMessageBytes is
            // 100.
            Assert.Equal(AcceptStatus.Rejected, reassembler.Accept(new byte[] { 1, 2 }, 0).Status);
            var big = Wire.Encode(1, 10, 0, FrameFlags.None, new byte[5000], limits)[0];
            Assert.Equal(AcceptStatus.Rejected, new Reassembler(new WireLimits { FragmentPayloadBytes = 1000, MaxMessageBytes = 100 }).Accept(big, 0).Status);
        }

        [Fact]
        public void ATokenBucketStartsFullAndRefillsOverTime() {
            // The bucket refills 10 tokens per second, holds up to 20, and starts full at time 0.
            // Taking 20 empties it, so 1 more fails. At 0.5 s, 5 tokens have refilled. At 1000 s
            // the refill still stops at 20, so 100 is refused.
            var bucket = new TokenBucket(10, 20, 0);
            Assert.True(bucket.TryTake(20, 0));
            Assert.False(bucket.TryTake(1, 0));
            Assert.True(bucket.TryTake(5, 0.5));
            Assert.False(bucket.TryTake(100, 1000));
        }

        [Fact]
        public void CompatibilityJudgesEachRequirementAndTheStricterVersionRule() {
            // VersionMatch defaults to Minor here.
            ModInfo Mod(string guid, string version, ModRequirement r, VersionMatch m = VersionMatch.Minor) =>
                new ModInfo(guid, guid, SemVer.Parse(version), r, m);
            // "req" 1.2.0 against 1.2.9 passes under Minor. "client" is missing from the client,
            // so it fails. "loose" is not checked. "exact" fails because the server's Exact rule
            // is the stricter one. "mine" needs the server, which lacks it. "free" exists only on
            // the client and passes.
            var server = new[] { Mod("req", "1.2.0", ModRequirement.Required), Mod("client", "1.0.0", ModRequirement.ClientMustHave),
                Mod("loose", "1.0.0", ModRequirement.NotChecked), Mod("exact", "2.0.0", ModRequirement.VersionCheckOnly, VersionMatch.Exact) };
            var client = new[] { Mod("req", "1.2.9", ModRequirement.Required), Mod("exact", "2.0.1", ModRequirement.VersionCheckOnly),
                Mod("mine", "1.0.0", ModRequirement.ServerMustHave), Mod("free", "1.0.0", ModRequirement.ClientMustHave) };
            var problems = Compatibility.Evaluate(server, client).Select(p => p.Guid).OrderBy(g => g).ToArray();
            Assert.Equal(new[] { "client", "exact", "mine" }, problems);
            Assert.Equal(VersionMatch.Exact, Compatibility.Stricter(VersionMatch.Major, VersionMatch.Exact));
        }

        [Fact]
        public void KvCodecRoundTripsAwkwardTextAndRefusesACorruptFile() {
            // Keys holding '=', newlines in values, empty values, non-ASCII text and backslashes
            // all survive the round trip.
            var data = new Dictionary<string, string> { { "a=b", "line\nbreak" }, { "empty", "" }, { "ünï", "\\x" } };
            Assert.True(KvCodec.TryRead(KvCodec.Write(data), out var back, out var error), error);
            Assert.Equal(data, back);
            // Text that does not open like a KV file is refused with a non-null error.
            Assert.False(KvCodec.TryRead("not a kv file\nx=y", out _, out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void ChordRulesReadWhatTheyWriteAndNameWhatIsWrong() {
            // Read returns null on success and a message otherwise. A lower-case name without the
            // "Joy" prefix is accepted and leaves the modifier empty.
            Assert.Null(ChordRules.Read(ChordRules.Write("JoyLBumper", "JoyButtonA"), out var modifier, out var button));
            Assert.Equal(("JoyLBumper", "JoyButtonA"), (modifier, button));
            Assert.Null(ChordRules.Read("buttona", out modifier, out button));
            Assert.Equal(("", "JoyButtonA"), (modifier, button));
            // A misspelt button gets a suggestion. The same button twice, or more than two parts,
            // is refused.
            Assert.Contains("did you mean", ChordRules.Read("ButonA", out _, out _));
            Assert.Contains("twice", ChordRules.Read("JoyButtonA+ButtonA", out _, out _));
            Assert.Contains("at most two", ChordRules.Read("A+B+C", out _, out _));
        }

        [Fact]
        public void HintsAndMenuEntriesAreChosenAndOrderedByTheirRules() {
            var show = new bool[3];
            // With these inputs, the first two hints are shown and the last is not, and Choose
            // returns true.
            Assert.True(HintRules.Choose(new[] { true, true, true }, new[] { false, true, true }, show));
            Assert.Equal(new[] { true, true, false }, show);
            var early = new MenuRules.Entry { Place = 0, Order = 5, Owner = "b", Text = "x" };
            var late = new MenuRules.Entry { Place = 1, Order = 0, Owner = "a", Text = "a" };
            var tie = new MenuRules.Entry { Place = 0, Order = 5, Owner = "a", Text = "z" };
            // Place decides first, so Place 0 sorts before Place 1 despite its higher Order. With
            // Place and Order equal, owner "a" sorts before "b".
            Assert.True(MenuRules.Compare(early, late) < 0);
            Assert.True(MenuRules.Compare(tie, early) < 0);
        }

        [Fact]
        public void StandInNamesReadAsAddressesAndBrokenOnesAreRefused() {
            // The "rs~root~child#slot" form is read even with Unity's "(Clone)" suffix. An asset
            // path reads as a path. A trailing slash or a non-numeric slot is refused, and a plain
            // name is not taken for this form.
            Assert.True(StandInRules.TryParse("rs~Sword~attach#2(Clone)", out var address));
            Assert.Equal(("Sword", "attach", 2), (address.Root, address.Child, address.Slot));
            Assert.True(StandInRules.TryRead("Assets/Items/Sword.prefab", out address));
            Assert.True(address.IsPath);
            Assert.False(StandInRules.TryRead("Sword/", out _));
            Assert.False(StandInRules.TryRead("Sword#x", out _));
            Assert.False(StandInRules.IsStandIn("Sword"));
        }

        [Fact]
        public void AReportLosesAnAddressThatEndsASentenceButKeepsAVersion() {
            var scrubber = new ReportScrubber();
            // An address is replaced even when a full stop follows it, and the stop is kept. An
            // address with a port is replaced along with the port. A five-part version is left
            // alone.
            Assert.Equal("Joined <ip>. Game 1.2.3.4.5 on <ip>",
                scrubber.Clean("Joined 192.168.1.20. Game 1.2.3.4.5 on 10.0.0.7:2456"));
        }
    }
}
