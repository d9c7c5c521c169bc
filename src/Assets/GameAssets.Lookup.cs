/*
 * Looks up loaded objects of one kind by exact name through one lazily built index per kind, and
 * notes once when a name is shared. ListLoaded scans every loaded object of the kind. It lists
 * those with a non-negative instance id before the negative ones and records which names several
 * of the former share. ForgetLoadedIndex invalidates every index built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        // By name from the objects the game has loaded. Where several loaded objects share the
        // name, that is said once.
        private static UnityEngine.Object LoadedByName(Type type, string name)
        {
            LoadedNames mine;
            LoadedNames l;
            if (!Loaded.TryGetValue(type, out l))
            {
                l = new LoadedNames();
                mine = l;
                // The index gets ListLoaded as its source. The second lambda is false for
                // destroyed Unity objects, because those compare equal to null.
                l.Index = new LookupIndex<UnityEngine.Object>(
                    () => ListLoaded(type, mine), o => o != null);
                Loaded[type] = l;
            }

            UnityEngine.Object found;
            // An unknown name gives null without a note.
            if (!l.Index.TryGet(name, out found))
            {
                return null;
            }

            int among;
            // Count holds only names seen more than once, so a unique name adds no note. The
            // note's key is the kind and name, so each shared name is said once.
            if (l.Count.TryGetValue(name, out among))
            {
                NoteOnce("repeated:" + type.Name + ":" + name, StandInRules.Repeated(Kind(type), name, among));
            }

            return found;
        }

        // Every loaded object of a kind under its name, stand-ins left out; those with a negative
        // instance id come last and are not counted among shared names.
        private static IEnumerable<KeyValuePair<string, UnityEngine.Object>> ListLoaded(Type type, LoadedNames l)
        {
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var copies = new List<KeyValuePair<string, UnityEngine.Object>>();
            var prefabs = new List<KeyValuePair<string, UnityEngine.Object>>();
            // FindObjectsOfTypeAll also returns inactive objects and assets outside any scene.
            foreach (var o in Resources.FindObjectsOfTypeAll(type))
            {
                if (o == null)
                {
                    continue;
                }

                var name = o.name;
                if (string.IsNullOrEmpty(name) || StandInRules.IsStandIn(name))
                {
                    continue;
                }

                var pair = new KeyValuePair<string, UnityEngine.Object>(name, o);
                // Objects with an id below zero go to a separate list appended at the end and are
                // left out of the shared-name count. Two non-negative objects named 'Iron' and one
                // negative one record 2.
                if (o.GetInstanceID() < 0)
                {
                    prefabs.Add(pair);
                }
                else
                {
                    copies.Add(pair);
                    int c;
                    seen.TryGetValue(name, out c);
                    seen[name] = c + 1;
                }
            }

            // Count is rebuilt on every scan, so a name that is no longer shared drops out.
            l.Count.Clear();
            foreach (var kv in seen)
            {
                if (kv.Value > 1)
                {
                    l.Count[kv.Key] = kv.Value;
                }
            }

            copies.AddRange(prefabs);
            return copies;
        }

        // What a new registration can change about what Loaded answers: what the next question from
        // it should ask again rather than keep.
        internal static void ForgetLoadedIndex()
        {
            // Kinds never asked for have no entry yet, so there is nothing to invalidate for them.
            foreach (var l in Loaded.Values)
            {
                l.Index.Invalidate();
            }
        }
    }
}
