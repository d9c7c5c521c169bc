/*
 * Registers services that mods provide under "<GUID>/<name>" ids and hands them to mods that ask.
 * A mod can get a provider at once (Find) or through a callback that waits until a matching
 * provider appears (WhenAvailable). Provide and WhenAvailable never invoke callbacks; they append
 * the ready ones to the caller's list under the lock, and the caller runs them afterwards. One
 * lock guards the provider map, the waiter list and the record of who asked for each id. Mismatch
 * decides, for Provide, Find and WhenAvailable, whether a provider satisfies a wanted type and
 * minimum version. Describe and WhyMissing turn that state into text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Runeskald.Pure
{
    // The mods' service registry: one provider per id, typed and versioned;
    // callers ask once or wait for the provider however late it loads. The
    // callbacks that become ready come back in a list, for the caller to fire
    // after the lock is released. Unity-free.
    internal sealed class ServiceTable
    {
        internal sealed class Entry
        {
            public string Id;
            public object Service;
            public Type DeclaredType;
            public SemVer Version;
            public string Owner;
        }

        /// <summary>
        /// Guards _entries, _waiters and _consumers; each method below touches them only inside
        /// this lock, while argument checks run before taking it.
        /// </summary>
        readonly object _lock = new object();
        readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        sealed class Waiter
        {
            public string Id;
            public Type Wanted;
            public SemVer Minimum;
            public Action<object> Callback;
            public string Consumer;
        }

        /// <summary>
        /// Callbacks not yet handed out, in registration order. Provide removes the ones it
        /// matches, and a waiter whose type or version its id's provider fails stays in this list.
        /// </summary>
        readonly List<Waiter> _waiters = new List<Waiter>();

        // Everyone who ever asked for an id, by id, for Describe. Kept even
        // when nobody answers.
        readonly Dictionary<string, HashSet<string>> _consumers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // "<your plugin GUID>/<name>"
        internal const int MaxIdLength = 200;

        // Returns the GUID of the part before the '/', or an English reason
        internal static string CheckId(string id, out string guid)
        {
            guid = null;
            if (string.IsNullOrEmpty(id)) return "the service id is empty";
            if (id.Length > MaxIdLength) return "the service id is longer than " + MaxIdLength + " characters";
            // The GUID is the text before the first '/', so "com.a.mod/x/y" gives guid
            // "com.a.mod". Both "/x" and "com.a.mod/" are refused because the slash may be neither
            // first nor last.
            int slash = id.IndexOf('/');
            if (slash <= 0 || slash == id.Length - 1) return "the service id '" + id + "' must be '<your plugin GUID>/<name>'";
            for (int i = 0; i < id.Length; i++)
                if (char.IsWhiteSpace(id[i]) || char.IsControl(id[i])) return "the service id '" + id + "' contains a space or control character";
            guid = id.Substring(0, slash);
            return null;
        }

        // Stores the entry unless the id is taken. The callbacks that were
        // already waiting for it and whose wanted type and version match
        // come back in order, for the caller to fire.
        internal string Provide(string id, object service, Type declaredType, string version,
            string owner, Func<string, string> ownerCheck,
            List<KeyValuePair<Action<object>, string>> ready)
        {
            string guid;
            string problem = CheckId(id, out guid);
            if (problem != null) return problem;
            if (service == null) return "the service object for '" + id + "' is null";
            // Without a declared type, the object's runtime type is what waiters and finders are
            // matched against.
            if (declaredType == null) declaredType = service.GetType();
            SemVer v;
            if (!SemVer.TryParse(version, out v)) return "the version '" + version + "' of '" + id + "' is not a version like 1.2.0";
            // ownerCheck receives the GUID part of the id. Any non-null answer is returned as the
            // refusal before the table is touched.
            string ownerProblem = ownerCheck == null ? null : ownerCheck(guid);
            if (ownerProblem != null) return ownerProblem;
            lock (_lock)
            {
                Entry old;
                // The first provider stays: a second Provide for the same id changes nothing and
                // returns a reason naming the existing owner.
                if (_entries.TryGetValue(id, out old))
                    return "'" + id + "' is already provided by " + old.Owner + " (one provider per id; the first one stays)";
                // Owner falls back to the id's GUID part when none is passed; this is the name
                // Describe and the mismatch texts show.
                _entries[id] = new Entry { Id = id, Service = service, DeclaredType = declaredType, Version = v, Owner = owner ?? guid };
                // Walks the waiters in registration order, and RemoveAt plus i-- keeps the index
                // on the next waiter. With a null ready list, matching waiters are still removed,
                // so their callbacks are not handed out.
                for (int i = 0; i < _waiters.Count; i++)
                {
                    var w = _waiters[i];
                    if (!string.Equals(w.Id, id, StringComparison.Ordinal)) continue;
                    // Waiters whose wanted type or minimum version this provider fails are left
                    // waiting.
                    if (Mismatch(_entries[id], w.Wanted, w.Minimum) != null) continue;
                    if (ready != null) ready.Add(new KeyValuePair<Action<object>, string>(w.Callback, w.Consumer));
                    _waiters.RemoveAt(i);
                    i--;
                }
            }
            return null;
        }

        // The provider, or the reason there is none
        internal string Find(string id, Type wanted, string minimumVersion, Func<string, bool> installed, string consumer, out object service)
        {
            service = null;
            string guid;
            string problem = CheckId(id, out guid);
            if (problem != null) return problem;
            SemVer minimum;
            if (!SemVer.TryParse(minimumVersion, out minimum)) return "the minimum version '" + minimumVersion + "' is not a version like 1.2.0";
            lock (_lock)
            {
                // The consumer is noted before the lookup, so failed requests also appear in
                // Describe.
                Note(id, consumer);
                Entry e;
                // With no entry, the reason depends on whether installed reports the GUID part as
                // present.
                if (!_entries.TryGetValue(id, out e)) return Absent(id, guid, installed);
                problem = Mismatch(e, wanted, minimum);
                if (problem != null) return problem;
                service = e.Service;
                return null;
            }
        }

        // The callback gets the service as soon as there is one (right away
        // when there already is). A null callback is an English reason.
        internal string WhenAvailable(string id, Type wanted, string minimumVersion, Action<object> callback, string consumer,
            List<KeyValuePair<Action<object>, string>> ready)
        {
            string guid;
            string problem = CheckId(id, out guid);
            if (problem != null) return problem;
            if (callback == null) return "the callback for '" + id + "' is null";
            SemVer minimum;
            if (!SemVer.TryParse(minimumVersion, out minimum)) return "the minimum version '" + minimumVersion + "' is not a version like 1.2.0";
            lock (_lock)
            {
                Note(id, consumer);
                Entry e;
                // A present, matching provider puts the callback straight into ready. A present
                // provider that fails the check leaves the callback waiting just as an absent one
                // does, and both return null.
                if (_entries.TryGetValue(id, out e) && Mismatch(e, wanted, minimum) == null)
                {
                    if (ready != null) ready.Add(new KeyValuePair<Action<object>, string>(callback, consumer));
                    return null;
                }
                _waiters.Add(new Waiter { Id = id, Wanted = wanted, Minimum = minimum, Callback = callback, Consumer = consumer });
            }
            return null;
        }

        // Why nothing is there for an id, for the player who only has the name a mod printed
        internal string WhyMissing(string id, Func<string, bool> installed)
        {
            string guid;
            string problem = CheckId(id, out guid);
            if (problem != null) return problem;
            // Only presence counts here, so an id whose provider has the wrong type or version
            // gives null.
            lock (_lock) return _entries.ContainsKey(id) ? null : Absent(id, guid, installed);
        }

        // Every id that has a provider or was ever asked for, with what fills it
        // (captured under the lock)
        internal string Describe()
        {
            var sb = new StringBuilder();
            lock (_lock)
            {
                // The ids are all providers plus every id asked for under a non-empty consumer
                // name, sorted ordinally. An id with no provider that only callers without a
                // consumer name waited on is not listed. Example line: "a.mod/inv 1.2.0,
                // IInventory, by a.mod; asked for by b.mod; 2 callbacks wait".
                var ids = new List<string>(_entries.Keys);
                foreach (var id in _consumers.Keys) if (!_entries.ContainsKey(id)) ids.Add(id);
                ids.Sort(StringComparer.Ordinal);
                foreach (var id in ids)
                {
                    Entry e;
                    if (_entries.TryGetValue(id, out e))
                        sb.Append(id).Append(' ').Append(e.Version).Append(", ").Append(TypeName(e.DeclaredType)).Append(", by ").Append(e.Owner);
                    else
                        sb.Append(id).Append(": no provider");
                    HashSet<string> who;
                    if (_consumers.TryGetValue(id, out who) && who.Count > 0)
                    {
                        var names = new List<string>(who);
                        names.Sort(StringComparer.Ordinal);
                        sb.Append("; asked for by ").Append(string.Join(", ", names.ToArray()));
                    }
                    int waiting = 0;
                    // Counts this id's waiters by scanning the whole waiter list once per listed
                    // id.
                    foreach (var w in _waiters) if (string.Equals(w.Id, id, StringComparison.Ordinal)) waiting++;
                    if (waiting > 0) sb.Append("; ").Append(waiting).Append(waiting == 1 ? " callback waits" : " callbacks wait");
                    sb.Append('\n');
                }
            }
            // A table with no providers and no recorded askers gives the fixed text; otherwise the
            // final newline is trimmed.
            return sb.Length == 0 ? "No mod services." : sb.ToString().TrimEnd('\n');
        }

        void Note(string id, string consumer)
        {
            if (string.IsNullOrEmpty(consumer)) return;
            HashSet<string> who;
            if (!_consumers.TryGetValue(id, out who)) _consumers[id] = who = new HashSet<string>(StringComparer.Ordinal);
            // At most 64 distinct consumer names are kept per id. New names past that are ignored,
            // and repeated names add nothing.
            if (who.Count < 64) who.Add(consumer);
        }

        /// <summary>
        /// Counts providers only, not waiting callbacks or asked-for ids.
        /// </summary>
        internal int Count { get { lock (_lock) return _entries.Count; } }

        static string Absent(string id, string guid, Func<string, bool> installed)
        {
            // installed is asked about the GUID part, not the full id, and a null delegate reads
            // as not installed.
            bool there = installed != null && installed(guid);
            return "'" + id + "': " + guid + (there ? " is installed but does not provide it (not yet, or not in this version)" : " is not installed");
        }

        // null if an entry satisfies a wanted (type, version) pair. The
        // version check comes first: a version miss is the better answer.
        internal static string Mismatch(Entry e, Type wanted, SemVer minimum)
        {
            // The version is checked first. For example, a 1.1.0 provider against a 1.2.0 minimum
            // reports the version even when the type also differs.
            if (e.Version < minimum)
                return "'" + e.Id + "': version " + e.Version + " is older than the " + minimum + " you need (update " + e.Owner + ")";
            // A null or object wanted type accepts any provider. Otherwise the declared type must
            // be assignable to the wanted one, so a declared class implementing a wanted interface
            // passes.
            if (wanted == null || wanted == typeof(object) || wanted.IsAssignableFrom(e.DeclaredType)) return null;
            // The same full name without assignability means two distinct Type objects carry one
            // name, so the message names the assembly of each.
            if (string.Equals(wanted.FullName, e.DeclaredType.FullName, StringComparison.Ordinal))
                return "'" + e.Id + "': type mismatch: " + e.Owner + " provides " + e.DeclaredType.FullName + " from " + AssemblyName(e.DeclaredType)
                    + ", you asked for the same name from " + AssemblyName(wanted) + " (both mods must use one contract DLL)";
            return "'" + e.Id + "': type mismatch: " + e.Owner + " provides " + TypeName(e.DeclaredType) + ", you asked for " + TypeName(wanted);
        }

        static string AssemblyName(Type t) { return t.Assembly.GetName().Name; }

        internal static string TypeName(Type t)
        {
            if (t == null) return "?";
            // Non-generic types give only the short name, without namespace.
            if (!t.IsGenericType) return t.Name;
            string name = t.Name;
            int tick = name.IndexOf('`');
            // Drops the arity suffix, so Dictionary`2 over string and int becomes
            // "Dictionary<String, Int32>". Nested arguments are named the same way.
            if (tick >= 0) name = name.Substring(0, tick);
            var args = t.GetGenericArguments();
            string[] parts = new string[args.Length];
            for (int i = 0; i < args.Length; i++) parts[i] = TypeName(args[i]);
            return name + "<" + string.Join(", ", parts) + ">";
        }
    }
}
