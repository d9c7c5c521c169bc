/*
 * Lets mods put pins on the map once its data has loaded; patches on the map's load and destroy
 * track that state and raise MapReady after each load. Pins given their own icon are recorded
 * together with their sprite, and that record is emptied on each load and destroy and trimmed by
 * Remove.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Map
{
    /// <summary>
    /// Map pins added by mods, optionally with an icon of their own.
    /// </summary>
    public static class MapPins
    {
        /// <summary>
        /// Raised after every map data load, so pins can be added again on each new map.
        /// </summary>
        public static event Action MapReady;

        /// <summary>
        /// Each pin given its own icon, paired with that icon.
        /// </summary>
        static readonly List<KeyValuePair<Minimap.PinData, Sprite>> Owned
            = new List<KeyValuePair<Minimap.PinData, Sprite>>();

        /// <summary>
        /// Found by the field check in Init; used only when no load has been seen yet.
        /// </summary>
        static FieldInfo _hasGenerated;
        static bool _active;
        static bool _loaded;

        internal static void Init()
        {
            // False when a patch or the field check fails, which keeps IsReady false.
            _active = Patches.Apply("Map", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Minimap), "LoadMapData", null,
                    PatchKind.Postfix, typeof(MapPins), "LoadMapDataPostfix", priority: HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Minimap), "OnDestroy", null,
                    PatchKind.Postfix, typeof(MapPins), "MinimapDestroyPostfix", priority: HarmonyLib.Priority.Normal),
            }, checks: new List<MemberInfoCheck>
            {
                MemberInfoCheck.Field(typeof(Minimap), "m_hasGenerated", out _hasGenerated),
            });
        }

        /// <summary>
        /// Whether map pins may be added: the map's data is there.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                Minimap map = Minimap.instance;
                if (!_active || map == null) return false;
                // Before a load is seen, the map's own m_hasGenerated decides; a failed read
                // counts as not ready.
                if (_loaded) return true;
                try { return (bool)_hasGenerated.GetValue(map); }
                catch (Exception) { return false; }
            }
        }

        /// <returns>null while the map is not ready; add in MapReady</returns>
        public static Minimap.PinData Add(Vector3 position, string name, Sprite icon = null,
                                          Minimap.PinType type = Minimap.PinType.Icon3, bool save = false)
        {
            // Too early: warns once and returns null.
            if (!IsReady)
            {
                Log.WarnOnce("pin-early", "A map pin was added before the map loaded; add pins in MapPins.MapReady.");
                return null;
            }

            // A null name becomes empty text.
            Minimap.PinData pin = Minimap.instance.AddPin(position, type, name ?? "", save, false, 0L, new Splatform.PlatformUserID());

            if (pin != null && icon != null)
            {
                pin.m_icon = icon;
                Owned.Add(new KeyValuePair<Minimap.PinData, Sprite>(pin, icon));
            }
            return pin;
        }

        /// <summary>
        /// A null pin is ignored; the map removal is skipped when there is no map.
        /// </summary>
        public static void Remove(Minimap.PinData pin)
        {
            if (pin == null) return;
            for (int i = Owned.Count - 1; i >= 0; i--)
                if (Owned[i].Key == pin) Owned.RemoveAt(i);
            if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
        }

        static void LoadMapDataPostfix()
        {
            // Emptied before raising MapReady, so it only pairs pins added for this map.
            Owned.Clear();
            _loaded = true;
            SafeEvents.Invoke(MapReady, "MapPins.MapReady");
        }

        static void MinimapDestroyPostfix()
        {
            // A destroyed map makes IsReady false until the next load.
            Owned.Clear();
            _loaded = false;
        }
    }
}
