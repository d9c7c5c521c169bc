/*
 * Keeps a list of build-piece prefabs with their PieceDef. When given the game's ObjectDB, it
 * writes each def onto the prefab's Piece and puts the prefab into the build menu of the item the
 * def names. Add registers a new prefab through Prefabs.Register before remembering it, and calls
 * ContentModule.ApplyLive after any change; InjectInto is the step that reads the list. A piece is
 * skipped with a one-time warning when its menu item, a requirement or its station can't be found,
 * so one bad def leaves the others untouched.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Content
{
    /// <summary>Build pieces a mod adds.</summary>
    public static class Pieces
    {
        /// <summary>
        /// Pairs a prefab with the def last given for it; there is one entry per prefab object.
        /// </summary>
        private sealed class Entry
        {
            public GameObject Prefab;
            public PieceDef Def;
        }

        private static readonly List<Entry> List = new List<Entry>();

        /// <summary>Adds a build piece. A clone of an existing build piece is the
        /// easy way to get one: <see cref="Prefabs.Clone(GameObject, string)"/>.</summary>
        public static bool Add(GameObject piecePrefab, PieceDef def = null)
        {
            if (piecePrefab == null)
            {
                throw new ArgumentNullException(nameof(piecePrefab));
            }
            // Only prefabs carrying a Piece component can go into a build menu, so others are
            // refused with false rather than an exception.
            if (piecePrefab.GetComponent<Piece>() == null)
            {
                Log.Error("'" + piecePrefab.name + "' has no Piece; not a build piece.");
                return false;
            }

            // A prefab already held is not registered again. Passing null keeps its earlier def,
            // and passing a def replaces it.
            foreach (var held in List)
            {
                if (held.Prefab == piecePrefab)
                {
                    held.Def = def ?? held.Def;
                    ContentModule.ApplyLive();
                    return true;
                }
            }

            // Register refuses a name that another prefab already holds, and then the piece is not
            // kept either.
            if (!Prefabs.Register(piecePrefab, System.Reflection.Assembly.GetCallingAssembly()))
            {
                return false;
            }
            List.Add(new Entry { Prefab = piecePrefab, Def = def ?? new PieceDef() });
            ContentModule.ApplyLive();
            return true;
        }

        /// <summary>
        /// Matches by exact prefab name over the pieces held here only, and returns null when none
        /// matches.
        /// </summary>
        public static GameObject Get(string name)
        {
            foreach (var p in List)
            {
                if (p.Prefab != null && p.Prefab.name == name)
                {
                    return p.Prefab;
                }
            }
            return null;
        }

        internal static void InjectInto(ObjectDB db)
        {
            foreach (var p in List)
            {
                if (p.Prefab == null)
                {
                    continue;
                }
                Piece piece = p.Prefab.GetComponent<Piece>();
                PieceDef def = p.Def;

                // The menu comes from the Table item's shared data, for example the build pieces
                // of the default "Hammer" item.
                GameObject table = db.GetItemPrefab(def.Table);
                ItemDrop tableDrop = table != null ? table.GetComponent<ItemDrop>() : null;
                PieceTable pieceTable = tableDrop != null ? tableDrop.m_itemData.m_shared.m_buildPieces : null;
                if (pieceTable == null)
                {
                    Log.WarnOnce("piecetable:" + p.Prefab.name,
                        "Piece '" + p.Prefab.name + "': '" + def.Table + "' has no build menu; skipped.");
                    continue;
                }

                // An empty requirement list leaves the prefab's own costs in place.
                if (def.Requirements != null && def.Requirements.Count > 0)
                {
                    Piece.Requirement[] resolved;
                    if (!Requirements.Resolve(def.Requirements, db,
                            "piece '" + p.Prefab.name + "'", out resolved))
                    {
                        continue;
                    }
                    piece.m_resources = resolved;
                }

                if (!string.IsNullOrEmpty(def.CraftingStation))
                {
                    CraftingStation station = Prefabs.Find<CraftingStation>(def.CraftingStation);
                    if (station == null)
                    {
                        Log.WarnOnce("piecestation:" + p.Prefab.name,
                            "Piece '" + p.Prefab.name + "': station '" + def.CraftingStation +
                            "' does not exist; skipped.");
                        continue;
                    }
                    piece.m_craftingStation = station;
                }

                // An unset category, an empty name or a null description keeps what the prefab
                // already has, but an empty description does overwrite it.
                if (def.Category.HasValue)
                {
                    piece.m_category = def.Category.Value;
                }
                if (!string.IsNullOrEmpty(def.Name))
                {
                    piece.m_name = def.Name;
                }
                if (def.Description != null)
                {
                    piece.m_description = def.Description;
                }

                // Repeated injection must not list the piece twice.
                if (!pieceTable.m_pieces.Contains(p.Prefab))
                {
                    pieceTable.m_pieces.Add(p.Prefab);
                }
            }
        }
    }
}
