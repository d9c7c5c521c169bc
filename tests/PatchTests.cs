/*
 * Applies patch specs to the local Target class through Patches and checks the outcome. Methods
 * use the Harmony injection names __exception and __result. One test shows that a finalizer
 * returning null swallows the thrown exception. The other shows that a module with any unresolved
 * target applies none of its specs, stays inactive and shows up in Report, even when its target
 * type is null. Each test uses its own module name because applied patches last for the whole
 * process.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;
using Xunit;

namespace Runeskald.Tests {
    public class PatchTests {
        public class Target {
            /// <summary>
            /// Calls proves the original body ran before the finalizer handled its exception.
            /// </summary>
            public static int Calls;
            public static int Throws() { Calls++; throw new InvalidOperationException("boom"); }
            public static int Plain() { return 1; }
        }

        /// <summary>
        /// Returning null hands back no exception, so Target.Throws() returns normally in the test.
        /// </summary>
        private static Exception SwallowFinalizer(Exception __exception) { return null; }
        private static void PlainPostfix(ref int __result) { __result = 2; }

        [Fact]
        public void FinalizerIsAppliedAsAFinalizer() {
            Assert.True(Patches.Apply("TestFinalizer", new List<PatchSpec> {
                PatchSpec.Of(typeof(Target), "Throws", null, PatchKind.Finalizer, typeof(PatchTests), "SwallowFinalizer")
            }));
            Assert.True(Patches.IsActive("TestFinalizer"));
            Target.Throws();
            Assert.Equal(1, Target.Calls);
        }

        [Fact]
        public void AModuleWithAMissingTargetAppliesNothing() {
            Assert.False(Patches.Apply("TestMissing", new List<PatchSpec> {
                PatchSpec.Of(typeof(Target), "Plain", null, PatchKind.Postfix, typeof(PatchTests), "PlainPostfix"),
                PatchSpec.Of(typeof(Target), "Gone", null, PatchKind.Postfix, typeof(PatchTests), "PlainPostfix")
            }));
            Assert.False(Patches.IsActive("TestMissing"));
            // Plain still returns 1: its valid postfix was not applied because its sibling spec
            // names a method that does not exist.
            Assert.Equal(1, Target.Plain());
            Assert.Contains("TestMissing", Patches.Report());
            // A game type that was not found leaves the target null: the module is turned off, not crashed.
            Assert.False(Patches.Apply("TestNullType", new List<PatchSpec> {
                PatchSpec.Of(null, "Plain", null, PatchKind.Postfix, typeof(PatchTests), "PlainPostfix")
            }, new List<MemberInfoCheck> { MemberInfoCheck.Field(null, "m_gone", out _) }));
            Assert.False(Patches.IsActive("TestNullType"));
        }
    }
}
