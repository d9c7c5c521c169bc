/*
 * Logging and patch management shared by the modules. Log forwards messages to a BepInEx log
 * source set by Init, and SafeEvents calls event handlers one by one so that a failing subscriber
 * is logged instead of stopping the rest. Patches applies each module's Harmony patches as one
 * unit. A module builds PatchSpec and MemberInfoCheck entries and hands them to Patches.Apply;
 * later code asks Patches.IsActive before relying on that module, and Patches.Report renders the
 * resulting self-test table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace Runeskald.Core {
    internal static class Log {
        /// <summary>
        /// Stays null until Init runs; every logging call made before that is silently dropped.
        /// </summary>
        private static ManualLogSource _source;
        private static readonly HashSet<string> Once = new HashSet<string>();

        internal static void Init(ManualLogSource source) { _source = source; }

        internal static void Info(string message) { if (_source != null) _source.LogInfo(message); }
        internal static void Debug(string message) { if (_source != null) _source.LogDebug(message); }
        internal static void Warn(string message) { if (_source != null) _source.LogWarning(message); }
        internal static void Error(string message) { if (_source != null) _source.LogError(message); }

        /// Each distinct key is logged at most once (e.g. misuse messages).
        internal static void WarnOnce(string key, string message) {
            // Bounds memory: past 4096 keys the set is emptied, so keys that were seen earlier can
            // warn again.
            if (Once.Count > 4096) Once.Clear();
            if (Once.Add(key)) Warn(message);
        }
    }

    public static class SafeEvents {
        public static void Invoke(Action handlers, string eventName) {
            if (handlers == null) return;
            // Each delegate of a multicast event is called on its own, so an exception from one
            // subscriber does not keep the later ones from running.
            foreach (Delegate d in handlers.GetInvocationList()) {
                try { ((Action)d)(); }
                catch (Exception e) { Report(d, eventName, e); }
            }
        }

        public static void Invoke<T>(Action<T> handlers, T arg, string eventName) {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList()) {
                try { ((Action<T>)d)(arg); }
                catch (Exception e) { Report(d, eventName, e); }
            }
        }

        internal static void Report(Delegate d, string eventName, Exception e) {
            // Names the assembly that declares the handler method, or "unknown" when there is
            // none, so the log points at the mod whose handler threw.
            var owner = d.Method != null && d.Method.DeclaringType != null
                ? d.Method.DeclaringType.Assembly.GetName().Name : "unknown";
            Log.Error("A handler of " + eventName + " from " + owner + " failed: " + e);
        }
    }

    internal enum PatchKind { Prefix, Postfix, Transpiler, Finalizer }

    internal sealed class PatchSpec {
        public Type Target;
        public string Method;
        public Type[] Args;
        public PatchKind Kind;
        /// <summary>
        /// 400 is Harmony's normal priority; among patches on the same method, higher values run
        /// earlier.
        /// </summary>
        public int Priority = HarmonyLib.Priority.Normal;
        public MethodInfo Patch;

        internal static PatchSpec Of(Type target, string method, Type[] args, PatchKind kind, Type patchClass, string patchMethod, int priority = HarmonyLib.Priority.Normal) {
            var patch = HarmonyLib.AccessTools.Method(patchClass, patchMethod);
            // Fails when the spec is created if the patch method is absent from the given class,
            // so that mistake surfaces before any game method is looked up.
            if (patch == null) throw new MissingMethodException(patchClass.FullName, patchMethod);
            return new PatchSpec { Target = target, Method = method, Args = args, Kind = kind, Patch = patch, Priority = priority };
        }

        public string Describe() {
            // Example: target ObjectDB, method CopyOtherDB and args [ObjectDB] give
            // "ObjectDB.CopyOtherDB(ObjectDB)"; null Args omits the parentheses.
            return (Target == null ? "?" : Target.Name) + "." + Method + (Args == null ? "" : "(" + string.Join(",", Array.ConvertAll(Args, a => a.Name)) + ")");
        }
    }

    public static class Patches {
        private sealed class ModuleState {
            public string Name;
            public bool Active;
            public int PatchCount;
            public HarmonyLib.Harmony Harmony;
            public List<string> Missing = new List<string>();
        }
        /// <summary>
        /// Keyed by module name; calling Apply again with the same name replaces the earlier state.
        /// </summary>
        private static readonly Dictionary<string, ModuleState> Modules = new Dictionary<string, ModuleState>(StringComparer.Ordinal);

        /// <summary>The priority of the patches the framework's own modules depend on: they run before other mods' patches.</summary>
        internal const int FrameworkPriority = HarmonyLib.Priority.First;

        public static bool IsActive(string module) {
            ModuleState s;
            return Modules.TryGetValue(module, out s) && s.Active;
        }

        internal static bool Apply(string module, List<PatchSpec> specs, List<MemberInfoCheck> checks = null) {
            // Each module gets its own Harmony id, so UnpatchSelf below removes only this module's
            // patches.
            var state = new ModuleState { Name = module, Harmony = new HarmonyLib.Harmony("dalsalix.runeskald." + module) };
            Modules[module] = state;

            // The first pass only resolves targets. Nothing is patched until every target and
            // member check is known to exist, so a module is either fully applied or not applied
            // at all.
            var found = new List<KeyValuePair<MethodBase, PatchSpec>>();
            foreach (var spec in specs) {
                MethodBase target = null;
                string extra = "";
                // With null Args the method is matched by name alone, which throws
                // AmbiguousMatchException once the type has overloads of that name.
                try { target = spec.Target == null ? null : HarmonyLib.AccessTools.Method(spec.Target, spec.Method, spec.Args); }
                catch (AmbiguousMatchException) { extra = " (now overloaded: give argument types)"; }
                if (target == null) { state.Missing.Add("method " + spec.Describe() + extra); continue; }
                found.Add(new KeyValuePair<MethodBase, PatchSpec>(target, spec));
            }
            if (checks != null) {
                foreach (var m in checks) if (!m.Found) state.Missing.Add(m.Description);
            }
            if (state.Missing.Count > 0) {
                Log.Error("Module " + module + " is OFF: the game no longer has " + string.Join("; ", state.Missing.ToArray()) + ". Mods that use this module will report it; update Runeskald.");
                return false;
            }
            try {
                foreach (var pair in found) {
                    var hm = new HarmonyLib.HarmonyMethod(pair.Value.Patch) { priority = pair.Value.Priority };
                    switch (pair.Value.Kind) {
                        case PatchKind.Prefix: state.Harmony.Patch(pair.Key, prefix: hm); break;
                        case PatchKind.Postfix: state.Harmony.Patch(pair.Key, postfix: hm); break;
                        case PatchKind.Finalizer: state.Harmony.Patch(pair.Key, finalizer: hm); break;
                        default: state.Harmony.Patch(pair.Key, transpiler: hm); break;
                    }
                    state.PatchCount++;
                }
            }
            catch (Exception e) {
                Log.Error("Module " + module + " is OFF: applying its patches failed: " + e);
                // Rolls back the patches this module already applied, so a failure partway through
                // does not leave the module half active.
                state.Harmony.UnpatchAll(state.Harmony.Id);
                state.PatchCount = 0;
                return false;
            }
            state.Active = true;
            return true;
        }

        internal static string Report() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Runeskald 0.2.4 startup self-test:");
            // Example row: "  Content        ON     4 patches". The name is left-aligned in 14
            // columns, ON/OFF in 4, and the count is right-aligned in 3.
            foreach (var s in Modules.Values)
                sb.AppendLine(string.Format("  {0,-14} {1,-4} {2,3} patches{3}", s.Name, s.Active ? "ON" : "OFF", s.PatchCount,
                    s.Missing.Count > 0 ? "  missing: " + string.Join("; ", s.Missing.ToArray()) : ""));
            return sb.ToString().TrimEnd();
        }
    }

    /// One startup self-test entry: description is logged and shown when found is false.
    internal sealed class MemberInfoCheck {
        public string Description;
        public bool Found;

        /// <summary>
        /// Returns the lookup through the out parameter even when it is null; Found records the
        /// result so that Patches.Apply turns the module off.
        /// </summary>
        internal static MemberInfoCheck Field(Type type, string name, out FieldInfo field) {
            field = HarmonyLib.AccessTools.Field(type, name);
            return new MemberInfoCheck { Description = "field " + (type == null ? "?" : type.Name) + "." + name, Found = field != null };
        }

        /// <summary>
        /// Unlike PatchSpec.Describe, the description leaves out the argument types.
        /// </summary>
        /// <summary>Passes when the named module's patches are active.</summary>
        internal static MemberInfoCheck Module(string module) {
            return new MemberInfoCheck { Description = "module " + module, Found = Patches.IsActive(module) };
        }

        internal static MemberInfoCheck Method(Type type, string name, Type[] args, out MethodInfo method) {
            method = HarmonyLib.AccessTools.Method(type, name, args);
            return new MemberInfoCheck { Description = "method " + (type == null ? "?" : type.Name) + "." + name, Found = method != null };
        }
    }
}
