/*
 * Hooks the game's inventory screen with Harmony patches to raise events when it wakes, opens and
 * closes. It builds windows on an overlay canvas, copying panels, buttons, item slots and tooltips
 * from that screen's own objects. Fonts and sprites are looked up by name among loaded assets and
 * cached, and the caches are dropped each time the inventory screen wakes. Windows registered as
 * blockers make the game's TakeInput checks return false and keep the cursor free while any of
 * them is active in the hierarchy. Builders that clone templates return null until the inventory
 * screen exists, so TemplatesReady, raised from its Awake, is the point where they can first
 * succeed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI
{
    public static class GameUI
    {
        /// <summary>
        /// Font names tried in order; the first loaded asset whose name matches exactly wins, so
        /// earlier entries take precedence over later ones.
        /// </summary>
        private static readonly string[] NorseNames = { "Valheim-Norsebold", "Valheim-Norse", "Norsebold", "Norse" };
        private static readonly string[] AveriaNames = { "Valheim-AveriaSansLibre", "Valheim-AveriaSerifLibre", "AveriaSansLibre-Regular", "AveriaSerifLibre-Regular" };

        /// <summary>
        /// Per-font cache filled by Font and cleared in AwakePostfix; an entry whose asset was
        /// destroyed compares equal to null and is looked up again.
        /// </summary>
        private static readonly Dictionary<GameFont, TMP_FontAsset> Fonts = new Dictionary<GameFont, TMP_FontAsset>();
        /// <summary>
        /// Sprite index built from ListSprites, keeping only non-null sprites; invalidated when the
        /// inventory screen wakes and by ForgetSprites.
        /// </summary>
        private static readonly LookupIndex<Sprite> Sprites = new LookupIndex<Sprite>(
            ListSprites,
            s => s != null);
        /// <summary>
        /// Every window made by CreateWindow, so a session end can hide them all; destroyed entries
        /// are pruned lazily.
        /// </summary>
        private static readonly List<GameObject> Windows = new List<GameObject>();

        public static event Action<Container> InventoryShown;
        public static event Action InventoryHidden;
        public static event Action<InventoryGui> TemplatesReady;

        internal static void Init()
        {
            // TakeInputPostfix is bound to both the controller and the player input checks, so
            // either one is vetoed while a blocking window is open.
            Patches.Apply("UI", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(InventoryGui), "Awake", null, PatchKind.Postfix, typeof(GameUI), "AwakePostfix", Priority.Low),
                PatchSpec.Of(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) }, PatchKind.Postfix, typeof(GameUI), "ShowPostfix", Priority.Low),
                PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Prefix, typeof(GameUI), "HidePrefix", Priority.Low),
                PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), "HidePostfix", Priority.Low),

                PatchSpec.Of(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) }, PatchKind.Postfix, typeof(GameUI), "TakeInputPostfix", Priority.Low),
                PatchSpec.Of(typeof(Player), "TakeInput", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), "TakeInputPostfix", Priority.Low),
                PatchSpec.Of(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), "MouseCapturePostfix", Priority.Low),
            }, null);
            // Windows are only deactivated at session end, never destroyed, and they stay
            // registered.
            Session.Ended += HideAllWindows;
        }

        private static void HideAllWindows()
        {
            // Unity objects destroyed elsewhere compare equal to null, so they are dropped before
            // the loop reads activeSelf.
            Windows.RemoveAll(w => w == null);
            foreach (var window in Windows)
            {
                if (window.activeSelf)
                {
                    window.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Cached fonts and sprites are dropped before TemplatesReady fires, so handlers resolve
        /// assets and templates against the newly woken instance.
        /// </summary>
        private static void AwakePostfix(InventoryGui __instance)
        {
            Sprites.Invalidate();
            Fonts.Clear();
            SafeEvents.Invoke(TemplatesReady, __instance, "GameUI.TemplatesReady");
        }

        private static void ShowPostfix(Container container)
        {
            SafeEvents.Invoke(InventoryShown, container, "GameUI.InventoryShown");
        }

        /// <summary>
        /// Written by HidePrefix and read by HidePostfix, so InventoryHidden fires only when Hide
        /// actually closes a visible screen, not on calls made while it is already hidden.
        /// </summary>
        private static bool _inventoryWasVisible;

        private static void HidePrefix()
        {
            // Sampled before the original Hide runs, because afterwards the screen would no longer
            // report itself visible.
            _inventoryWasVisible = InventoryGui.IsVisible();
        }

        private static void HidePostfix()
        {
            if (!_inventoryWasVisible)
            {
                return;
            }
            _inventoryWasVisible = false;
            SafeEvents.Invoke(InventoryHidden, "GameUI.InventoryHidden");
        }

        /// <summary>
        /// Windows that veto player input; being a set, registering the same window twice still
        /// needs only one StopBlocking.
        /// </summary>
        private static readonly HashSet<GameObject> Blockers = new HashSet<GameObject>();

        public static void BlockInputWhileActive(GameObject window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            // Destroyed windows need no StopBlocking, because IsBlockingInput prunes them.
            Blockers.Add(window);
        }

        public static void StopBlocking(GameObject window)
        {
            Blockers.Remove(window);
        }

        /// <summary>
        /// True when any registered window is active in the hierarchy, so a window that is active
        /// itself but under an inactive parent does not block. Example: one registered window
        /// closed and one open gives true; both closed gives false.
        /// </summary>
        public static bool IsBlockingInput
        {
            get
            {
                // Fast path on every input check when nothing is registered, skipping the pruning
                // pass.
                if (Blockers.Count == 0)
                {
                    return false;
                }
                Blockers.RemoveWhere(g => g == null);
                foreach (var g in Blockers)
                {
                    if (g.activeInHierarchy)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only turns true into false; a false result from the game or another patch is never
        /// raised to true.
        /// </summary>
        private static void TakeInputPostfix(ref bool __result)
        {
            if (__result && IsBlockingInput)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Runs after the camera's own capture logic, so the unlocked, visible cursor wins while a
        /// blocking window is active.
        /// </summary>
        private static void MouseCapturePostfix()
        {
            if (!IsBlockingInput)
            {
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// Resolution order: the cached asset, then the first name hint that matches any loaded
        /// font asset, then the font of any text under the inventory screen (inactive included),
        /// then TextMeshPro's default. Example: with only the third Averia name loaded, the first
        /// two hints miss and that asset is returned and cached. A null result is not cached, so
        /// the next call searches again.
        /// </summary>
        public static TMP_FontAsset Font(GameFont which)
        {
            var asset = default(TMP_FontAsset);
            if (Fonts.TryGetValue(which, out var cached) && cached != null)
            {
                return cached;
            }
            // Any value other than Norse uses the Averia list.
            var hints = which == GameFont.Norse ? NorseNames : AveriaNames;
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (var hint in hints)
            {
                foreach (var f in all)
                {
                    if (f != null && string.Equals(f.name, hint, StringComparison.Ordinal))
                    {
                        asset = f;
                        // Leaves only the inner loop; the check below stops lower-ranked hints
                        // from being tried.
                        break;
                    }
                }
                if (asset != null)
                {
                    break;
                }
            }
            if (asset == null && InventoryGui.instance != null)
            {
                var t = InventoryGui.instance.GetComponentInChildren<TMP_Text>(true);
                if (t != null)
                {
                    asset = t.font;
                }
            }
            if (asset == null)
            {
                asset = TMP_Settings.defaultFontAsset;
            }
            if (asset != null)
            {
                Fonts[which] = asset;
            }
            return asset;
        }

        /// <summary>
        /// Unknown names yield null rather than an exception.
        /// </summary>
        public static Sprite Sprite(string name)
        {
            var sprite = default(Sprite);
            return Sprites.TryGet(name, out sprite) ? sprite : null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns sprites that are loaded but not used in any scene,
        /// each keyed by its asset name.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Sprite>> ListSprites()
        {
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null)
                {
                    yield return new KeyValuePair<string, Sprite>(sprite.name, sprite);
                }
            }
        }

        /// <summary>
        /// Drops the sprite index as AwakePostfix does, but leaves the font cache alone.
        /// </summary>
        internal static void ForgetSprites()
        {
            Sprites.Invalidate();
        }

        private static Canvas _canvas;

        /// <summary>
        /// Lazily creates one overlay canvas shared by all windows and kept across scene loads; if
        /// it is destroyed, the null check makes the next access build a new one.
        /// </summary>
        public static Transform Canvas
        {
            get
            {
                if (_canvas != null)
                {
                    return _canvas.transform;
                }
                var go = new GameObject("Runeskald.Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(go);
                _canvas = go.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws these windows over overlay canvases that have a lower
                // order.
                _canvas.sortingOrder = 1000;
                var scaler = go.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                var game = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInParent<CanvasScaler>() : null;
                if (game != null)
                {
                    // Copying the game scaler's reference pixels per unit keeps sprites borrowed
                    // from the inventory at the same scale as in the game's own screens.
                    scaler.referencePixelsPerUnit = game.referencePixelsPerUnit;
                }
                go.AddComponent<GuiScaler>();
                return _canvas.transform;
            }
        }

        /// <summary>
        /// Builds a centred panel that can have a title, be dragged and block input. It is
        /// registered in Windows and returned inactive, so the caller must activate it to show it.
        /// </summary>
        public static RectTransform CreateWindow(string name, Vector2 size, string title = null, bool draggable = true, bool blockInput = true)
        {
            var panel = CreatePanel(Canvas, name, size);
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            if (!string.IsNullOrEmpty(title))
            {
                var t = CreateText(panel, title, 26f, GameFont.Norse, TextAlignmentOptions.Center);
                var rt = t.rectTransform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // The title stretches across the top edge, inset 20 units on each side, 40 units
                // tall and 12 units below the top.
                rt.sizeDelta = new Vector2(-40f, 40f);
                rt.anchoredPosition = new Vector2(0f, -12f);
                t.color = new Color(1f, 0.63f, 0.24f);
            }
            if (draggable)
            {
                panel.gameObject.AddComponent<DragWindow>();
            }
            if (blockInput)
            {
                BlockInputWhileActive(panel.gameObject);
            }
            Windows.Add(panel.gameObject);
            // Because blocking checks activeInHierarchy, the window blocks input only once the
            // caller activates it.
            panel.gameObject.SetActive(false);
            return panel;
        }

        /// <summary>
        /// Copies sprite, slicing type, colour, material and pixel multiplier from the inventory's
        /// background image; without one, the panel falls back to a flat dark, nearly opaque
        /// colour.
        /// </summary>
        public static RectTransform CreatePanel(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            var image = go.GetComponent<Image>();
            var source = Background();
            if (source != null)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
                image.material = source.material;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else
            {
                image.color = new Color(0.12f, 0.10f, 0.08f, 0.94f);
            }
            return rt;
        }

        /// <summary>
        /// Prefers the Bkg child of the player inventory panel and falls back to the panel's own
        /// Image. Returns null before the inventory screen is built, and also when neither object
        /// has an Image.
        /// </summary>
        private static Image Background()
        {
            var inv = InventoryGui.instance;
            if (inv == null || inv.m_player == null)
            {
                return null;
            }
            var bkg = inv.m_player.Find("Bkg");
            return bkg != null ? bkg.GetComponent<Image>() : inv.m_player.GetComponent<Image>();
        }

        public static TextMeshProUGUI CreateText(Transform parent, string text, float size = 18f, GameFont font = GameFont.Averia, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<TextMeshProUGUI>();
            t.font = Font(font);
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            // Labels ignore raycasts, so clicks reach the buttons or panel underneath.
            t.raycastTarget = false;
            // Only strings containing '$' go through localization, and only while the localization
            // instance exists; null text becomes empty. Example: "$item_wood" is localized, while
            // "Wood" is used as is.
            t.text = text == null || text.IndexOf('$') < 0 || Localization.instance == null ? text ?? "" : Localization.instance.Localize(text);
            return t;
        }

        /// <summary>
        /// Clones the inventory's craft button so the result matches the game's look; logs a
        /// warning and returns null when called before that screen exists.
        /// </summary>
        public static Button CreateButton(Transform parent, string text, Action onClick, Vector2? size = null)
        {
            var inv = InventoryGui.instance;
            if (inv == null || inv.m_craftButton == null)
            {
                Log.Warn("CreateButton before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(inv.m_craftButton.gameObject, parent, false);
            go.name = "Button";
            foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                // Destroy is deferred to the end of the frame, so the gamepad components remain on
                // the clone until then.
                UnityEngine.Object.Destroy(pad);
            }
            var button = go.GetComponent<Button>();
            // A fresh event discards every listener the craft button carried, so a click runs only
            // onClick.
            button.onClick = new Button.ButtonClickedEvent();
            if (onClick != null)
            {
                button.onClick.AddListener(() =>
                {
                    // Exceptions from the callback are logged with the button text instead of
                    // escaping into the UI event system.
                    try { onClick(); }
                    catch (Exception e) { Log.Error("Button '" + text + "' failed: " + e); }
                });
            }
            button.interactable = true;
            var label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text == null || text.IndexOf('$') < 0 || Localization.instance == null ? text ?? "" : Localization.instance.Localize(text);
            }
            if (size.HasValue)
            {
                ((RectTransform)go.transform).sizeDelta = size.Value;
            }
            return button;
        }

        public static GameObject CreateItemSlot(Transform parent)
        {
            var inv = InventoryGui.instance;
            if (inv == null || inv.m_playerGrid == null || inv.m_playerGrid.m_elementPrefab == null)
            {
                Log.Warn("CreateItemSlot before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(inv.m_playerGrid.m_elementPrefab, parent, false);
            go.name = "ItemSlot";
            // The clone is activated explicitly, whatever the active state of the prefab.
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Fills an InventoryElement from an item, or clears it when the item is null; does nothing
        /// if the slot has no InventoryElement, and touches each part only if it exists.
        /// </summary>
        public static void SetSlot(GameObject slot, ItemDrop.ItemData item)
        {
            var el = slot != null ? slot.GetComponent<InventoryElement>() : null;
            if (el == null)
            {
                return;
            }
            if (el.m_icon != null)
            {
                el.m_icon.enabled = item != null;
                if (item != null)
                {
                    el.m_icon.sprite = item.GetIcon();
                    el.m_icon.color = Color.white;
                }
            }
            if (el.m_amount != null)
            {
                // The stack count shows only for stackable items. Example: 5 of a maximum of 50
                // shows "5/50", while an item with a maximum stack of 1 shows nothing.
                el.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
                if (item != null)
                {
                    el.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
                }
            }
            if (el.m_quality != null)
            {
                el.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
                if (item != null)
                {
                    el.m_quality.text = item.m_quality.ToString();
                }
            }
            if (el.m_durability != null)
            {
                // The durability bar appears only for items that use durability and are below
                // their maximum, so undamaged items show no bar.
                var worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                el.m_durability.gameObject.SetActive(worn);
                if (worn)
                {
                    el.m_durability.SetValue(item.GetDurabilityPercentage());
                }
            }
            if (el.m_equiped != null)
            {
                el.m_equiped.enabled = item != null && item.m_equipped;
            }
            if (el.m_queued != null)
            {
                // The queued marker is always hidden here, as is the food marker below.
                el.m_queued.enabled = false;
            }
            if (el.m_noteleport != null)
            {
                el.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            }
            if (el.m_food != null)
            {
                el.m_food.enabled = false;
            }
            if (el.m_tooltip != null)
            {
                if (item != null)
                {
                    el.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null, default(Vector2));
                }
                else
                {
                    // An empty slot gets an empty topic and text, clearing any tooltip left over
                    // from a previous item.
                    el.m_tooltip.Set("", "", null, default(Vector2));
                }
            }
        }

        /// <summary>
        /// Reuses the UITooltip already on the target or adds one. A tooltip without a prefab
        /// borrows the prefab of the first tooltip found under the inventory screen, inactive ones
        /// included. Null topic or text becomes empty, and a null target throws.
        /// </summary>
        public static UITooltip AddTooltip(GameObject target, string topic, string text)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            var tip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
            if (tip.m_tooltipPrefab == null && InventoryGui.instance != null)
            {
                var example = InventoryGui.instance.GetComponentInChildren<UITooltip>(true);
                if (example != null)
                {
                    tip.m_tooltipPrefab = example.m_tooltipPrefab;
                }
            }
            tip.m_topic = topic ?? "";
            tip.m_text = text ?? "";
            return tip;
        }
    }
}
