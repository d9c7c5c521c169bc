/*
 * Collects item-for-item conversions for three station kinds and adds them to station prefabs when
 * InjectInto is given the scene. Each public helper clamps its number and builds a Def. The
 * private Add drops exact duplicates of kind, station, input and output, then calls
 * ContentModule.ApplyLive. InjectInto resolves the station and both items by name and checks that
 * the prefab has the component for the kind. It only appends: if the station already turns that
 * input into anything, the existing conversion stays. Missing prefabs and wrong components are
 * logged once per key and skipped.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Content
{
    /// <summary>
    /// Item-for-item conversions stations perform: fermenters, smelter-type
    /// stations and cooking stations. Kind decides the field that has to be
    /// filled; merging never changes a conversion that is already there.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Chooses the station component to look for and which extra field, Produced or CookTime,
        /// the conversion carries.
        /// </summary>
        private enum Kind { Fermenter, Smelter, Cooking }

        private sealed class Def
        {
            public Kind Kind;
            public string Station;
            public string From;
            public string To;
            /// <summary>
            /// Only read for fermenters, and always at least 1.
            /// </summary>
            public int Produced;
            /// <summary>
            /// Only read for cooking stations, and always at least 0.1.
            /// </summary>
            public float CookTime;
        }

        private static readonly List<Def> List = new List<Def>();

        /// <summary>Input to output at a fermenter (count: final items per input).</summary>
        public static void AddFermenter(string from, string to, int producedItems = 6, string station = "fermenter")
        {
            // A producedItems of 0 or below becomes 1.
            Add(new Def { Kind = Kind.Fermenter, Station = station, From = from, To = to,
                Produced = Math.Max(1, producedItems) });
        }

        /// <summary>Input to output at a smelter-type station (kiln, charcoal mound...).</summary>
        public static void AddSmelter(string from, string to, string station = "smelter")
        {
            Add(new Def { Kind = Kind.Smelter, Station = station, From = from, To = to });
        }

        /// <summary>Input to output over the cooking time on a cooking station.</summary>
        public static void AddCooking(string from, string to, float cookTime = 25f, string station = "piece_cookingstation")
        {
            // For example, a cookTime of 0 or a negative one becomes 0.1.
            Add(new Def { Kind = Kind.Cooking, Station = station, From = from, To = to,
                CookTime = Math.Max(0.1f, cookTime) });
        }

        private static void Add(Def d)
        {
            // Empty names are caller mistakes and throw. Missing prefabs only show up at injection
            // time and are just logged.
            if (string.IsNullOrEmpty(d.Station) || string.IsNullOrEmpty(d.From) || string.IsNullOrEmpty(d.To))
            {
                throw new ArgumentException("station, from and to are required");
            }
            foreach (Def held in List)
            {
                // The comparison is ordinal and case-sensitive, so "Fermenter" and "fermenter" are
                // kept as two defs.
                if (held.Kind == d.Kind && held.Station == d.Station && held.From == d.From && held.To == d.To)
                {
                    return;
                }
            }
            List.Add(d);
            ContentModule.ApplyLive();
        }

        /// <summary>
        /// Runs over every def each time it is called; AlreadyConverts keeps repeat runs from
        /// adding anything twice.
        /// </summary>
        internal static void InjectInto(ZNetScene scene)
        {
            foreach (Def d in List)
            {
                GameObject stationPrefab = scene.GetPrefab(d.Station);
                ItemDrop from = Item(d.From);
                ItemDrop to = Item(d.To);
                if (stationPrefab == null || from == null || to == null)
                {
                    // The key joins station, input and output, so each broken conversion is
                    // reported once however often this runs. The message names the first missing
                    // part, checked in the order station, input, output.
                    Log.WarnOnce("conv:" + d.Station + d.From + d.To,
                        "Conversion " + d.From + " -> " + d.To + " at " + d.Station + ": " +
                        (stationPrefab == null ? "station" : from == null ? "input item" : "output item") +
                        " not found; skipped.");
                    continue;
                }

                switch (d.Kind)
                {
                    case Kind.Fermenter:
                    {
                        Fermenter station = stationPrefab.GetComponent<Fermenter>();
                        if (station == null) { NotAStation(d, "fermenter"); break; }
                        // The lookup is by input item name, not by object, so any prefab with the
                        // same name counts as the same input.
                        if (AlreadyConverts(d, to,
                                station.m_conversion.Find(c => c.m_from != null && c.m_from.name == from.name),
                                c => c.m_to))
                        {
                            break;
                        }
                        station.m_conversion.Add(new Fermenter.ItemConversion
                        {
                            m_from = from,
                            m_to = to,
                            m_producedItems = d.Produced
                        });
                        break;
                    }
                    case Kind.Smelter:
                    {
                        Smelter station = stationPrefab.GetComponent<Smelter>();
                        if (station == null) { NotAStation(d, "smelter-type station"); break; }
                        if (AlreadyConverts(d, to,
                                station.m_conversion.Find(c => c.m_from != null && c.m_from.name == from.name),
                                c => c.m_to))
                        {
                            break;
                        }
                        // Smelter conversions carry only input and output.
                        station.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
                        break;
                    }
                    case Kind.Cooking:
                    {
                        CookingStation station = stationPrefab.GetComponent<CookingStation>();
                        if (station == null) { NotAStation(d, "cooking station"); break; }
                        if (AlreadyConverts(d, to,
                                station.m_conversion.Find(c => c.m_from != null && c.m_from.name == from.name),
                                c => c.m_to))
                        {
                            break;
                        }
                        station.m_conversion.Add(new CookingStation.ItemConversion
                        {
                            m_from = from,
                            m_to = to,
                            m_cookTime = d.CookTime
                        });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The key holds station and input only, so a second output requested for the same pair is
        /// not warned about separately.
        /// </summary>
        private static void NotAStation(Def d, string kind)
        {
            Log.WarnOnce("conv-kind:" + d.Station + ":" + d.From,
                "Conversion " + d.From + " -> " + d.To + ": '" + d.Station + "' is not a " + kind + "; skipped.");
        }

        /// <summary>True when the station already converts that input. When it
        /// converts it to something else, a warning is logged, so add-only
        /// merging never rewrites a conversion of the game or of another
        /// mod - it is kept and the requested one skipped.</summary>
        private static bool AlreadyConverts<T>(Def d, ItemDrop to, T existing, Func<T, ItemDrop> output) where T : class
        {
            // The station has no conversion of that input yet, so the caller may add one.
            if (existing == null)
            {
                return false;
            }
            ItemDrop current = output(existing);
            // If the output has the same name, the request is already met and no warning is given.
            // For example, asking for A to B again where A to B exists returns true quietly.
            if (current == null || current.name != to.name)
            {
                Log.WarnOnce("conv-taken:" + d.Station + ":" + d.From,
                    "Conversion " + d.From + " -> " + d.To + " at " + d.Station + ": " + d.From +
                    " already converts to " + (current != null ? current.name : "nothing") +
                    " there (the game or another mod); that one is kept.");
            }
            return true;
        }

        /// <summary>
        /// Looks in the item database first, then in the wider prefab search. Returns null when the
        /// prefab is absent or has no ItemDrop.
        /// </summary>
        private static ItemDrop Item(string name)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(name)
                : null;
            if (prefab == null)
            {
                prefab = Prefabs.Find(name);
            }
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }
    }
}
