/*
 * Lets mods put pins on the game's minimap and take them off again once the map has loaded.
 * Harmony postfixes on map loading and map destruction track whether pins can be added and raise
 * MapReady. A field read by reflection also reports readiness when the map was generated without
 * that load being seen. Pins given a custom icon are kept in a list with that icon until they are
 * removed, or the map reloads or is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using UnityEngine;

namespace Runeskald.Map
{
    /// <summary>Adds and removes Minimap pins on behalf of mods.</summary>
    public static class MapPins
    {
        /// <summary>
        /// Filled in by the member check in Init. IsReady reads it through reflection.
        /// </summary>
        static FieldInfo _hasGenerated;

        // The pins this library gave a sprite to, with that sprite.
        static readonly List<KeyValuePair<Minimap.PinData, Sprite>> Owned =
            new List<KeyValuePair<Minimap.PinData, Sprite>>();

        /// <summary>The map is generated and its pin list exists.</summary>
        public static bool IsReady
        {
            get
            {
                var mm = Minimap.instance;
                // When Init did not activate the feature, the map never counts as ready and Add
                // always returns null.
                if (!_active || mm == null) return false;
                if (_loaded) return true;
                // Any failure of the reflected read counts as not ready.
                try { return (bool)_hasGenerated.GetValue(mm); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Runs when the map data has loaded.</summary>
        public static event Action MapReady;

        internal static void Init()
        {
            var assert = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Field(typeof(Minimap), "m_hasGenerated", out _hasGenerated),
            };

            var patches = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Minimap), "LoadMapData", null, PatchKind.Postfix,
                    typeof(MapPins), "LoadMapDataPostfix", Priority.Normal),
                PatchSpec.Of(typeof(Minimap), "OnDestroy", null, PatchKind.Postfix,
                    typeof(MapPins), "MinimapDestroyPostfix", Priority.Normal),
            };

            // The return value of Patches.Apply alone decides whether this API works at all.
            _active = Patches.Apply("Map", patches, assert);
        }

        static bool _active, _loaded;

        /// <summary>
        /// Add a pin. <paramref name="icon"/> (optional) replaces the pin's icon. <paramref name="save"/> is
        /// passed on to the map as it is. Null if the map is not ready.
        /// </summary>
        public static Minimap.PinData Add(Vector3 position, string name, Sprite icon = null, Minimap.PinType type = Minimap.PinType.Icon3, bool save = false)
        {
            if (!IsReady)
            {
                Log.WarnOnce("pin-early", "A map pin was added before the map loaded; add pins in MapPins.MapReady.");
                return null;
            }
            // A null name becomes an empty string. The icon replaces the game's one only when the
            // map actually returned a pin.
            var pin = Minimap.instance.AddPin(position, type, name ?? "", save, false);
            if (pin != null && icon != null)
            {
                pin.m_icon = icon;
                Owned.Add(new KeyValuePair<Minimap.PinData, Sprite>(pin, icon));
            }
            return pin;
        }

        /// <summary>Remove a pin, whoever it was added for. Safe on a pin the map already deleted.</summary>
        public static void Remove(Minimap.PinData pin)
        {
            if (pin == null) return;
            // Walks backwards so RemoveAt does not skip an entry. Every record of the pin is
            // dropped, not just the first.
            for (int i = Owned.Count - 1; i >= 0; i--)
                if (Owned[i].Key == pin) Owned.RemoveAt(i);
            // The game's pin is removed even when this library never recorded it.
            if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
        }

        static void LoadMapDataPostfix()
        {
            // New map, new pin objects; any sprite of this mod's that the previous map carried is gone with
            // the old ones, so the record of it is dropped rather than kept. Callers are expected to wait on
            // MapReady, which runs once the map and its pins are in place.
            Owned.Clear();
            _loaded = true;
            SafeEvents.Invoke(MapReady, "MapPins.MapReady");
        }

        /// <summary>
        /// With _loaded false, IsReady falls back to the reflected field until the next map load.
        /// </summary>
        static void MinimapDestroyPostfix()
        {
            Owned.Clear();
            _loaded = false;
        }
    }
}
