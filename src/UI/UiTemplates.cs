/*
 * Looks up templates in the game's live UI (inventory, start menu, in-game menu, text input),
 * falling back to widgets in the settings prefab, and makes working copies of them. Each template
 * property searches again on each get; only the settings prefab is cached once found. Copy
 * instantiates under a lazily made holder kept across scene loads and strips gamepad and settings
 * behaviours before the copy is ever active. Place and Unstretch then position a copy. Two small
 * helpers localize `$` texts and run a call that logs its failure.
 */
using System;
using System.Reflection;
using Runeskald.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI
{
    /// <summary>
    ///  Copies of the game's own widgets, so that the UI of a mod looks like the game's. The copies are
    ///  parked under an inactive holder that survives scene loads; gamepad and settings behaviours are
    ///  taken off them, and their navigation is made automatic.
    /// </summary>
    internal static class UiTemplates
    {
        /// <summary>
        /// Read by reflection, non-public included. The fields are null when not found, which
        /// InputField checks.
        /// </summary>
        private static readonly FieldInfo DialogField = typeof(TextInput).GetField("m_inputField",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo WorldNameField = typeof(FejdStartup).GetField("m_newWorldName",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Made on the first Copy. Because it is inactive, copies under it are not drawn or run
        /// until they are moved under an active parent.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Kept once found. A destroyed prefab compares null, and the lookup then runs again.
        /// </summary>
        private static GameObject _settings;

        // The settings prefab of the start menu or, failing that, of the in-game menu.
        internal static GameObject Settings
        {
            get
            {
                if (_settings != null) return _settings;
                if (FejdStartup.instance != null) _settings = FejdStartup.instance.m_settingsPrefab;
                if (_settings == null && Menu.instance != null) _settings = Menu.instance.m_settingsPrefab;
                return _settings;
            }
        }

        // The widget of that name in the settings prefab, else the first one of that type.
        private static T FromSettings<T>(string name) where T : Component
        {
            // Null when there is no settings prefab or no widget of the type; inactive children
            // are searched too. For example, asking for "Glyphs" with no dropdown of that name
            // gives the first TMP_Dropdown found.
            if (Settings == null) return null;
            T any = null;
            foreach (T widget in Settings.GetComponentsInChildren<T>(true))
            {
                if (widget.name == name) return widget;
                if (any == null) any = widget;
            }
            return any;
        }

        /// <summary>
        /// These are searched again on every get, not cached.
        /// </summary>
        internal static Slider Slider { get { return FromSettings<Slider>("MouseSensitivity"); } }
        internal static TMP_Dropdown Dropdown { get { return FromSettings<TMP_Dropdown>("Glyphs"); } }

        // The craft button of the inventory, else a button of the settings.
        internal static Button Button
        {
            get
            {
                var ui = InventoryGui.instance;
                return ui != null && ui.m_craftButton != null
                    ? ui.m_craftButton : FromSettings<Button>("ResetControls");
            }
        }

        internal static Toggle Toggle
        {
            get
            {
                var ui = InventoryGui.instance;
                return ui != null && ui.m_pvp != null ? ui.m_pvp : FromSettings<Toggle>("InvertMouse");
            }
        }

        internal static Scrollbar Scrollbar
        {
            get
            {
                var ui = InventoryGui.instance;
                // Tried in order: the inventory recipe list, then the start menu patch log, then
                // the settings prefab.
                if (ui != null && ui.m_recipeListScroll != null) return ui.m_recipeListScroll;
                FejdStartup fd = FejdStartup.instance;
                return fd != null && fd.m_patchLogScroll != null
                    ? fd.m_patchLogScroll : FromSettings<Scrollbar>("Scrollbar");
            }
        }

        // The background image of the player panel in the inventory, else a panel image
        // of the start panel in `FejdStartup`.
        internal static Image Background
        {
            get
            {
                var ui = InventoryGui.instance;
                if (ui != null && ui.m_player != null)
                {
                    // Prefers the image of the child named "Bkg"; without that child, the panel's
                    // own Image, which may be null.
                    Transform inner = ui.m_player.Find("Bkg");
                    return inner != null ? inner.GetComponent<Image>() : ui.m_player.GetComponent<Image>();
                }
                FejdStartup fd = FejdStartup.instance;
                if (fd == null || fd.m_startGamePanel == null) return null;
                // the first image with a wood panel sprite
                foreach (var image in fd.m_startGamePanel.GetComponentsInChildren<Image>(true))
                    if (image.sprite != null && image.sprite.name.StartsWith("woodpanel", StringComparison.Ordinal))
                        return image;
                return null;
            }
        }

        // The game's own input field, the one of the text input first, else the field of the
        // new world name.
        internal static TMP_InputField InputField
        {
            get
            {
                // Any reflection error gives null, the same as when neither field holds an input
                // field.
                try
                {
                    TMP_InputField field = null;
                    if (TextInput.instance != null && DialogField != null)
                        field = DialogField.GetValue(TextInput.instance) as TMP_InputField;
                    if (field == null && FejdStartup.instance != null && WorldNameField != null)
                        field = WorldNameField.GetValue(FejdStartup.instance) as TMP_InputField;
                    return field;
                }
                catch (Exception) { return null; }
            }
        }

        // Whatever of the game's own UI is alive: the inventory, else the menu list of the start menu.
        internal static Component AnyGameUi
        {
            get
            {
                if (InventoryGui.instance != null) return InventoryGui.instance;
                // Null when neither the inventory nor the start menu exists.
                return FejdStartup.instance != null ? FejdStartup.instance.m_menuList.transform : null;
            }
        }

        // --- copies ---------------------------------------------------------------------------

        internal static GameObject Copy(GameObject source, string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject("Runeskald.UiCopies");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // The copy is set active but stays inactive in the hierarchy under the holder. Its
            // behaviours therefore have not woken up when the ones below are removed.
            GameObject copy = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            copy.name = name;
            copy.SetActive(true);
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Null entries are skipped.
                if (behaviour == null) continue;
                var ns = behaviour.GetType().Namespace;
                // UIGamePad, and any behaviour whose namespace starts with that settings GUI
                // prefix, is removed at once.
                if (behaviour is UIGamePad || (ns != null && ns.StartsWith("Valheim.SettingsGui", StringComparison.Ordinal)))
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }

            // Automatic navigation, without the explicit links the template was copied with.
            foreach (var selectable in copy.GetComponentsInChildren<Selectable>(true))
            {
                Navigation navigation = selectable.navigation;
                navigation.mode = Navigation.Mode.Automatic;
                // Clearing the explicit links drops references to objects of the template.
                navigation.selectOnRight = navigation.selectOnLeft = navigation.selectOnDown = navigation.selectOnUp = null;
                selectable.navigation = navigation;
            }
            return copy;
        }

        // Puts a copy under a parent, centred, with the given size if there is one;
        // `null` keeps the size the copy has.
        internal static void Place(GameObject copy, Transform parent, Vector2? size)
        {
            // Assumes a RectTransform. The copy is centred on its parent with a centred pivot.
            RectTransform rect = copy.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            if (size.HasValue) rect.sizeDelta = size.Value;
        }

        // Turns stretched anchors into a single point with a fixed size.
        internal static void Unstretch(RectTransform rt, Vector2 size)
        {
            if (rt.anchorMin == rt.anchorMax) return;
            // For example, anchors (0,0) to (1,1) become (0.5,0.5) and the size becomes the given
            // fixed size. Anchors that are already a point are left as they are.
            rt.anchorMin = rt.anchorMax = (rt.anchorMin + rt.anchorMax) / 2;
            rt.sizeDelta = size;
        }

        // --- texts ----------------------------------------------------------------------------

        // Localizes a text that holds a `$` token.
        internal static string Translated(string text)
        {
            // Null gives an empty string. A text without `$`, or one when there is no Localization
            // instance, is returned unchanged.
            if (text == null) return "";
            return text.IndexOf('$') < 0 || global::Localization.instance == null
                ? text : global::Localization.instance.Localize(text);
        }

        /// <summary>
        /// The exception is logged with the label and not thrown again, so the caller carries on.
        /// </summary>
        internal static void Guard(Action call, string what)
        {
            try { call(); }
            catch (Exception e) { Log.Error(what + " failed: " + e); }
        }
    }
}
