/*
 * Builds windows and controls from copies of the game's own interface objects, and keeps those
 * windows out of the game's way while they are open. Fonts and sprites are found among loaded
 * assets by name and cached. Every window sits on one overlay canvas that is made the first time
 * it is asked for. The control builders share one copying step, Control, which returns null and
 * logs when nothing can be copied yet. Windows register in Windows, Blockers and EscapeWindows.
 * The input patches read those sets: TakeInputPostfix withholds player input and
 * MouseCapturePostfix frees the cursor while any registered window is active.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Runeskald.Core;
using Runeskald.Pure;
using Runeskald.Input;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI;

/// <summary>
/// Builders for windows and controls made of the game's own pieces, and the
/// patches that open, close and block input around them.
/// </summary>
public static partial class GameUI
{
    /// <summary>
    /// Names are tried in this order, and the first name that matches any loaded asset wins. If
    /// both "Norse" and "Norsebold" are loaded, "Norsebold" is used because it comes first in the
    /// list.
    /// </summary>
    private static readonly string[] NorseNames = ["Valheim-Norsebold", "Valheim-Norse", "Norsebold", "Norse"];
    private static readonly string[] AveriaNames =
        ["Valheim-AveriaSansLibre", "Valheim-AveriaSerifLibre", "AveriaSansLibre-Regular", "AveriaSerifLibre-Regular"];

    /// <summary>The font assets found so far, one per face.</summary>
    private static readonly Dictionary<GameFont, TMP_FontAsset> Fonts = new();
    /// <summary>
    /// Filled from ListSprites. Its cached pairs are dropped by ForgetSprites and by the scene
    /// hooks that call Sprites.Invalidate.
    /// </summary>
    private static readonly LookupIndex<Sprite> Sprites =
        new(ListSprites, s => s != null);

    /// <summary>
    /// The game's own font of the given face, found by name; else the inventory
    /// screen's font, else TextMeshPro's default.
    /// </summary>
    public static TMP_FontAsset Font(GameFont which)
    {
        // A cached asset can be destroyed with its scene; Unity's null test then fails, and the
        // search runs again.
        if (Fonts.TryGetValue(which, out var font) && font != null)
        {
            return font;
        }

        // Any face other than Norse falls back to the Averia list.
        var names = which == GameFont.Norse ? NorseNames : AveriaNames;
        var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        // The outer loop runs over names, not assets, so the list order decides the winner and the
        // order of assets found does not. The comparison ignores case.
        foreach (var wanted in names)
        {
            foreach (var asset in all)
            {
                if (asset != null && string.Equals(asset.name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    font = asset;
                    break;
                }
            }

            if (font != null)
            {
                break;
            }
        }

        // If no name matched, the first text under the inventory screen, inactive ones included,
        // lends its font.
        if (font == null && InventoryGui.instance != null)
        {
            var text = InventoryGui.instance.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                font = text.font;
            }
        }

        // A null result is never cached, so the next call searches again.
        font ??= TMP_Settings.defaultFontAsset;
        if (font != null)
        {
            Fonts[which] = font;
        }

        return font;
    }

    /// <summary>
    /// One of the loaded sprites, by name. Null when nothing loaded matches.
    /// </summary>
    public static Sprite Sprite(string name)
    {
        // TryGet is handed the name exactly as given; a miss gives null, not an exception.
        return Sprites.TryGet(name, out var sprite) ? sprite : null;
    }

    /// <summary>
    /// Lists every loaded Sprite, inactive and asset-only ones included, paired with its name. Two
    /// sprites can share a name.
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
    /// Makes the next Sprite lookup see sprites loaded since the last listing.
    /// </summary>
    internal static void ForgetSprites()
    {
        Sprites.Invalidate();
    }

    /// <summary>
    /// Kept across scenes by DontDestroyOnLoad; Canvas rebuilds it only if it has been destroyed.
    /// </summary>
    private static Canvas _canvas;

    /// <summary>
    /// Our own overlay canvas, above the game's windows, made once and kept
    /// across scenes.
    /// </summary>
    public static Transform Canvas
    {
        get
        {
            if (_canvas != null)
            {
                return _canvas.transform;
            }

            // The canvas type here is the UnityEngine one, not the Canvas property, because typeof
            // inside the class resolves through the using directive.
            var root = new GameObject("Runeskald.Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Without this the canvas, and every window on it, would be destroyed at the next
            // scene load.
            UnityEngine.Object.DontDestroyOnLoad(root);

            _canvas = root.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in sortingOrder order, so 1000 puts ours above game canvases
            // with a lower order.
            _canvas.sortingOrder = 1000;

            var scaler = root.GetComponent<CanvasScaler>();
            // ConstantPixelSize keeps UI units equal to screen pixels. Only referencePixelsPerUnit
            // is taken from the game's scaler below.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            // Match the game's own canvas where one of its windows is at hand.
            Component anyWindow = UiTemplates.AnyGameUi;
            if (anyWindow != null)
            {
                var source = anyWindow.GetComponentInParent<CanvasScaler>();
                if (source != null)
                {
                    scaler.referencePixelsPerUnit = source.referencePixelsPerUnit;
                }
            }

            // Added after the scaler is configured, so it starts from these settings.
            root.AddComponent<GuiScaler>();
            return _canvas.transform;
        }
    }

    /// <summary>
    /// A window of ours on our canvas: the game's panel look, an optional
    /// title, dragging and input blocking. It is built hidden.
    /// </summary>
    public static RectTransform CreateWindow(
        string name,
        Vector2 size,
        string title = null,
        bool draggable = true,
        bool blockInput = true)
    {
        // Every window is parented to the shared canvas, so windows from CreateWindow are
        // siblings, which TopEscapeWindow relies on.
        var window = CreatePanel(Canvas, name, size);
        // Centred on the canvas. Size is the panel's full width and height because anchors meet at
        // one point.
        window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
        window.anchoredPosition = Vector2.zero;

        if (!string.IsNullOrEmpty(title))
        {
            // The heading stretches across the top: sizeDelta -40 leaves 20 units free on each
            // side, it is 40 tall, and it sits 12 below the top edge.
            var heading = CreateText(window, title, 26f, GameFont.Norse, TextAlignmentOptions.Center);
            var top = heading.rectTransform;
            top.anchorMin = new Vector2(0f, 1f);
            top.anchorMax = new Vector2(1f, 1f);
            top.pivot = new Vector2(0.5f, 1f);
            top.sizeDelta = new Vector2(-40f, 40f);
            top.anchoredPosition = new Vector2(0f, -12f);
            heading.color = new Color(1f, 0.63f, 0.24f);
        }

        if (draggable)
        {
            window.gameObject.AddComponent<DragWindow>();
        }

        // Without this the player moves while they write, and the game's own
        // hotkeys work through their typing.
        if (blockInput)
        {
            BlockInputWhileActive(window.gameObject);
        }

        // Registered so HideAllWindows can put it away when the session ends or the main menu
        // goes.
        Windows.Add(window.gameObject);
        // Built hidden; the caller activates it. Only then do blocking and Escape handling take
        // effect, since both test activeInHierarchy.
        window.gameObject.SetActive(false);
        return window;
    }

    /// <summary>
    /// An empty panel in the game's own background where there is one, a dark
    /// fill otherwise.
    /// </summary>
    public static RectTransform CreatePanel(Transform parent, string name, Vector2 size)
    {
        // parent may be any transform, not only the canvas.
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = size;

        var image = go.GetComponent<Image>();
        // Sprite, slicing type, colour, material and pixel multiplier are copied so a sliced frame
        // renders at the game's border thickness.
        var source = UiTemplates.Background;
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
            // Near-black brown at 94% opacity, used when the game offers no background to copy.
            image.color = new Color(0.12f, 0.10f, 0.08f, 0.94f);
        }

        return rt;
    }

    /// <summary>
    /// Text in the game's font, sized and aligned, and localized when it
    /// holds a $ token.
    /// </summary>
    public static TextMeshProUGUI CreateText(
        Transform parent,
        string text,
        float size = 18f,
        GameFont font = GameFont.Averia,
        TextAlignmentOptions align = TextAlignmentOptions.Left)
    {
        // Inactive while the font is set, so the component does not lay out
        // with a different font first.
        var go = new GameObject("Text", typeof(RectTransform));
        go.SetActive(false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = Font(font);
        go.SetActive(true);
        go.transform.SetParent(parent, false);

        label.fontSize = size;
        label.alignment = align;
        label.color = Color.white;
        // Text does not catch pointer events, so clicks pass through to buttons or toggles under
        // it.
        label.raycastTarget = false;
        // Only text containing '$' goes through Localize, and only once Localization.instance
        // exists; otherwise it is shown as given. Null becomes empty.
        label.text = text == null || text.IndexOf('$') < 0 || global::Localization.instance == null
            ? text ?? ""
            : global::Localization.instance.Localize(text);
        return label;
    }

    /// <summary>
    /// A copy of the game's button, with its gamepad hints and old listeners
    /// taken off, its caption set and its click guarded.
    /// </summary>
    public static Button CreateButton(Transform parent, string text, Action onClick, Vector2? size = null)
    {
        // Null when the controls cannot be copied yet or the game has no button template; Control
        // has logged the reason.
        var go = Control(UiTemplates.Button, "CreateButton", parent);
        if (go == null)
        {
            return null;
        }

        go.name = "Button";
        // Gamepad hint components are destroyed so the copy shows no controller prompt and answers
        // no gamepad shortcut of the original.
        foreach (var interaction in go.GetComponentsInChildren<UIGamePad>(true))
        {
            UnityEngine.Object.Destroy(interaction);
        }

        var button = go.GetComponent<Button>();
        // A fresh event drops every listener the template carried, persistent ones included, so
        // clicks run only the caller's action.
        button.onClick = new Button.ButtonClickedEvent();
        if (onClick != null)
        {
            // An exception from the action is logged with the caption and does not escape into
            // Unity's event dispatch.
            button.onClick.AddListener(() =>
            {
                try
                {
                    onClick();
                }
                catch (Exception exception)
                {
                    Log.Error($"Button '{text}' failed: {exception}");
                }
            });
        }

        button.interactable = true;

        // The first text under the button, inactive ones included, takes the caption through the
        // same '$' localization rule as CreateText.
        var label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = text == null || text.IndexOf('$') < 0 || global::Localization.instance == null
                ? text ?? ""
                : global::Localization.instance.Localize(text);
        }

        // Without a size, the button keeps the size Control gave it.
        if (size != null)
        {
            ((RectTransform)go.transform).sizeDelta = size.Value;
        }

        return button;
    }

    /// <summary>
    /// One slot of the game's own inventory grid, copied from its prefab.
    /// Null before the inventory screen exists.
    /// </summary>
    public static GameObject CreateItemSlot(Transform parent)
    {
        var grid = InventoryGui.instance;
        // The slot prefab lives on the inventory screen's player grid, so nothing can be built
        // before that screen exists.
        if (grid == null || grid.m_playerGrid == null || grid.m_playerGrid.m_elementPrefab == null)
        {
            Log.Warn("CreateItemSlot before the inventory screen exists; use GameUI.TemplatesReady.");
            return null;
        }

        // Instantiated with worldPositionStays false, so it keeps the prefab's local layout under
        // the new parent.
        var slot = UnityEngine.Object.Instantiate(grid.m_playerGrid.m_elementPrefab, parent, false);
        slot.name = "ItemSlot";
        slot.SetActive(true);
        return slot;
    }

    /// <summary>Show a stack in one of our slots, or empty it.</summary>
    public static void SetSlot(GameObject slot, ItemDrop.ItemData item)
    {
        // A slot without InventoryElement, or a null slot, is left as it is.
        var element = slot != null ? slot.GetComponent<InventoryElement>() : null;
        if (element == null)
        {
            return;
        }

        if (element.m_icon != null)
        {
            // A null item clears the slot: icon, count, quality, durability, equipped and
            // no-teleport marks are all hidden, and the tooltip is emptied.
            element.m_icon.enabled = item != null;
            if (item != null)
            {
                element.m_icon.sprite = item.GetIcon();
                element.m_icon.color = Color.white;
            }
        }

        if (element.m_amount != null)
        {
            // Counts are shown only for stackable items. A stack of 3 with a maximum of 50 reads
            // "3/50"; a sword with maximum 1 shows none.
            element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            if (item != null)
            {
                element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
        }

        if (element.m_quality != null)
        {
            // Quality is shown only for items that can be upgraded past quality 1.
            element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            if (item != null)
            {
                element.m_quality.text = item.m_quality.ToString();
            }
        }

        if (element.m_durability != null)
        {
            // The bar appears only for items that wear and are below full durability; a fresh tool
            // keeps it hidden.
            var worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(worn);
            if (worn)
            {
                element.m_durability.SetValue(item.GetDurabilityPercentage());
            }
        }

        if (element.m_equiped != null)
        {
            element.m_equiped.enabled = item != null && item.m_equipped;
        }

        if (element.m_queued != null)
        {
            // Queued and food marks are always hidden here, whatever the item.
            element.m_queued.enabled = false;
        }

        if (element.m_noteleport != null)
        {
            element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
        }

        if (element.m_food != null)
        {
            element.m_food.enabled = false;
        }

        if (element.m_tooltip != null)
        {
            if (item != null)
            {
                element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
            }
            else
            {
                // An emptied slot clears the tooltip rather than keeping the last item's text.
                element.m_tooltip.Set("", "");
            }
        }
    }

    /// <summary>
    /// Give any of ours the game's tooltip, with a title and a text. The
    /// tooltip prefab is taken from the inventory screen when it is missing.
    /// </summary>
    public static UITooltip AddTooltip(GameObject target, string topic, string text)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // An existing UITooltip is reused, so calling this twice on one object only updates its
        // topic and text.
        var tooltip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
        // The prefab comes from the first UITooltip under the inventory screen. On the main menu,
        // with no inventory screen, it stays unset unless the target already had one.
        if (tooltip.m_tooltipPrefab == null && InventoryGui.instance != null)
        {
            var source = InventoryGui.instance.GetComponentInChildren<UITooltip>(true);
            if (source != null)
            {
                tooltip.m_tooltipPrefab = source.m_tooltipPrefab;
            }
        }

        // Null topic or text becomes empty.
        tooltip.m_topic = topic ?? "";
        tooltip.m_text = text ?? "";
        return tooltip;
    }

    /// <summary>
    /// A vertical list that scrolls, with a copy of the game's scrollbar on
    /// its right. Returns the content to put rows into, or null when the
    /// game's scrollbar is not at hand.
    /// </summary>
    public static RectTransform CreateScrollList(Transform parent, Vector2 size)
    {
        // Available logs its own warning; a missing scrollbar template returns null without one.
        var bar = Available("CreateScrollList") ? UiTemplates.Scrollbar : null;
        if (bar == null)
        {
            return null;
        }

        // Any exception while building is logged, and null is returned as when the template is
        // missing.
        try
        {
            var root = new GameObject("ScrollList", typeof(RectTransform), typeof(ScrollRect));
            var listRect = (RectTransform)root.transform;
            listRect.SetParent(parent, false);
            listRect.sizeDelta = size;

            // The scrollbar is copied straight from the game's object, not through Control.
            var copy = UnityEngine.Object.Instantiate(bar.gameObject, listRect, false);
            copy.name = "Scrollbar";
            copy.SetActive(true);
            foreach (var interaction in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(interaction);
            }

            // Beside the list, where a scrollbar belongs. Anchored at the
            // copy's own centre it sat on top of what it was meant to
            // scroll through.
            var barRect = (RectTransform)copy.transform;
            // Width falls back from the laid-out rect to sizeDelta to 16. A copy whose rect reads
            // 0 and sizeDelta.x reads 12 gets 12; if both are 0 or 1, it gets 16.
            var width = barRect.rect.width > 1f ? barRect.rect.width : (barRect.sizeDelta.x > 1f ? barRect.sizeDelta.x : 16f);
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(width, 0f);

            var list = copy.GetComponent<Scrollbar>();
            // Listeners from the game's scrollbar are dropped; ScrollRect drives this bar.
            list.onValueChanged = new Scrollbar.ScrollEvent();
            list.direction = Scrollbar.Direction.BottomToTop;
            // With BottomToTop, 1 is the top of the list, so it opens scrolled to the top.
            list.value = 1f;

            // The clip and what is clipped.
            var viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            var viewRect = (RectTransform)viewport.transform;
            viewRect.SetParent(listRect, false);
            viewRect.anchorMin = Vector2.zero;
            viewRect.anchorMax = Vector2.one;
            viewRect.pivot = new Vector2(0f, 1f);
            viewRect.offsetMin = Vector2.zero;
            // The viewport stops short of the bar by its width plus a 4-unit gap: with a 16-wide
            // bar, its right edge is 20 in from the list's.
            viewRect.offsetMax = new Vector2(-width - 4f, 0f);
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);

            var content = new GameObject("Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var contentRect = (RectTransform)content.transform;
            contentRect.SetParent(viewRect, false);
            // Content hangs from the top edge and spans the viewport's width; its height is left
            // to the size fitter.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;

            var stack = content.GetComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(8, 8, 6, 6);
            stack.spacing = 4f;
            stack.childAlignment = TextAnchor.UpperLeft;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            // Height follows the rows: four rows of 30 give 4*30 + 3*4 spacing + 12 padding = 144,
            // and ScrollRect scrolls whatever exceeds the viewport.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = root.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list at its ends without elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.verticalScrollbar = list;
            // The bar stays shown even when every row fits.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            return contentRect;
        }
        catch (Exception exception)
        {
            Log.Error($"CreateScrollList failed: {exception}");
            return null;
        }
    }

    /// <summary>
    /// A tick box copied from the game's toggle, without its caption. The
    /// caption is the caller's, beside it.
    /// </summary>
    public static Toggle CreateToggle(Transform parent, bool value, Action<bool> onChanged)
    {
        // A box 22 units on a side.
        return CreateToggle(parent, value, onChanged, 22f);
    }

    /// <summary>
    /// As above, with the side of the box given.
    /// </summary>
    public static Toggle CreateToggle(Transform parent, bool value, Action<bool> onChanged, float size)
    {
        var go = Control(UiTemplates.Toggle, "CreateToggle", parent);
        if (go == null)
        {
            return null;
        }

        go.name = "Toggle";
        go.SetActive(true);
        foreach (var interaction in go.GetComponentsInChildren<UIGamePad>(true))
        {
            UnityEngine.Object.Destroy(interaction);
        }

        var toggle = go.GetComponent<Toggle>();
        // The template is trimmed to box and mark before any listener is attached.
        FitToggle(toggle, size);

        // A fresh event drops the template's listeners. Setting isOn afterwards therefore reaches
        // no one, not even the caller.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        // Detached from any group the template belonged to, so it turns on and off alone.
        toggle.group = null;
        toggle.isOn = value;
        toggle.interactable = true;
        if (onChanged != null)
        {
            toggle.onValueChanged.AddListener(v =>
            {
                try
                {
                    onChanged(v);
                }
                catch (Exception exception)
                {
                    Log.Error($"Toggle failed: {exception}");
                }
            });
        }

        return toggle;
    }

    /// <summary>
    /// The game's toggle cut down to its box and check mark, at the given size.
    /// </summary>
    private static void FitToggle(Toggle t, float size)
    {
        var root = (RectTransform)t.transform;

        // Texts on the root or holding the box or the mark are emptied; any
        // other text is removed.
        var background = t.targetGraphic != null ? t.targetGraphic.rectTransform : null;
        var image = t.graphic != null ? t.graphic.rectTransform : null;
        foreach (var text in t.GetComponentsInChildren<TMP_Text>(true))
        {
            var piece = text.transform;
            // A text is kept, emptied, when it is the toggle's own object or when the box or mark
            // sits under it; destroying it would take the box or mark along.
            var half = (background != null && background.IsChildOf(piece))
                       || (image != null && image.IsChildOf(piece));
            if (piece == root || half)
            {
                text.text = "";
                continue;
            }

            // Deactivated first because Destroy takes effect only at the end of the frame.
            text.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(text.gameObject);
        }

        // Size fitters and layout groups on the root would undo the fixed size set below.
        foreach (var fitter in t.GetComponents<ContentSizeFitter>())
        {
            UnityEngine.Object.Destroy(fitter);
        }

        foreach (var group in t.GetComponents<LayoutGroup>())
        {
            group.enabled = false;
        }

        // The box fills the square root; the mark is inset from it. For size 22 the inset is
        // round(2.64) = 3.
        root.sizeDelta = new Vector2(size, size);
        if (background != null && background != root)
        {
            Fill(background, 0f);
        }

        if (image != null && image != root && image != background)
        {
            // The mark sits inset, so the box shows around it.
            Fill(image, Mathf.Round(size * 0.12f));
        }

        // The box must take raycasts to be clickable once its caption is gone.
        if (t.targetGraphic != null)
        {
            t.targetGraphic.raycastTarget = true;
        }
    }

    /// <summary>
    /// Stretches r over its parent with an equal margin on every side and resets its scale; inset 0
    /// fills the parent exactly.
    /// </summary>
    private static void Fill(RectTransform r, float inset)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = Vector2.zero;
        r.offsetMin = new Vector2(inset, inset);
        r.offsetMax = new Vector2(-inset, -inset);
        r.localScale = Vector3.one;
    }

    /// <summary>
    /// A box the player writes into, copied from the game's own field, which
    /// reports once the edit is over.
    /// </summary>
    public static TMP_InputField CreateInputField(
        Transform parent,
        string text,
        Action<string> onSubmit,
        Vector2? size = null)
    {
        var go = Control(UiTemplates.InputField, "CreateInputField", parent);
        if (go == null)
        {
            return null;
        }

        go.name = "InputField";
        go.SetActive(true);
        foreach (var interaction in go.GetComponentsInChildren<UIGamePad>(true))
        {
            UnityEngine.Object.Destroy(interaction);
        }

        var field = go.GetComponent<TMP_InputField>();
        // Every event is replaced, so listeners from the game's field do not follow the copy.
        field.onSubmit = new TMP_InputField.SubmitEvent();
        field.onEndEdit = new TMP_InputField.SubmitEvent();
        field.onValueChanged = new TMP_InputField.OnChangeEvent();
        field.onSelect = new TMP_InputField.SelectionEvent();
        field.onDeselect = new TMP_InputField.SelectionEvent();
        field.lineType = TMP_InputField.LineType.SingleLine;
        // 0 means no character limit.
        field.characterLimit = 0;
        field.interactable = true;
        field.text = text ?? "";

        // Reported once the edit is over, and only when the words changed.
        var last = field.text;
        if (onSubmit != null)
        {
            field.onEndEdit.AddListener(v =>
            {
                // last holds the text at build time or at the last report, so ending an edit with
                // the text unchanged reports nothing. Editing "a" to "b" and back to "a" in one
                // edit reports nothing.
                if (string.Equals(v, last, StringComparison.Ordinal))
                {
                    return;
                }

                // Set before the call, so an edit whose callback throws is not reported again.
                last = v;
                try
                {
                    onSubmit(v);
                }
                catch (Exception exception)
                {
                    Log.Error($"Input field failed: {exception}");
                }
            });
        }

        if (size != null)
        {
            ((RectTransform)go.transform).sizeDelta = size.Value;
        }

        return field;
    }

    // A builder called before there is anything to copy from says so in the
    // log and builds nothing.
    private static bool Available(string builder)
    {
        // ControlsAvailable is the only test; the template itself is checked by the caller.
        if (ControlsAvailable)
        {
            return true;
        }

        Log.Warn($"{builder} before the game's controls exist; use GameUI.ControlsReady.");
        return false;
    }

    /// <summary>
    /// The one place a copy of the game's controls is made, put under the
    /// given parent.
    /// </summary>
    private static GameObject Control(Component source, string builder, Transform parent)
    {
        if (!Available(builder))
        {
            return null;
        }

        if (source == null)
        {
            Log.Warn($"{builder}: the game has no such control in this scene.");
            return null;
        }

        // In the world the source is instantiated under the parent and Unstretch is given the
        // source's laid-out size.
        if (InventoryGui.instance != null)
        {
            // In the world the control is instantiated directly and given its
            // source's size.
            var go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            UiTemplates.Unstretch((RectTransform)go.transform, ((RectTransform)source.transform).rect.size);
            return go;
        }

        // On the main menu the copy goes through UiTemplates.Copy, then Place with no size.
        var copy = UiTemplates.Copy(source.gameObject, source.name);
        UiTemplates.Place(copy, parent, null);
        return copy;
    }

    /// <summary>
    /// A slider between a smallest and a largest value. When a value text is
    /// given, the bar's "Value" label shows it beside the bar; every other
    /// label of the copy is removed.
    /// </summary>
    public static Slider CreateSlider(Transform parent, float min, float max, float value, Action<float> onChanged, bool wholeNumbers = false, Func<float, string> valueText = null, Vector2? size = null)
    {
        // Written as !(max > min) so a NaN bound throws too, along with equal or reversed bounds.
        if (!(max > min))
        {
            throw new ArgumentException("the largest value must be above the smallest", nameof(max));
        }

        if (!Available("CreateSlider") || UiTemplates.Slider == null)
        {
            return null;
        }

        // The slider is built unparented and placed at the end, after its texts are trimmed.
        var go = UiTemplates.Copy(UiTemplates.Slider.gameObject, "Slider");
        var slider = go.GetComponent<Slider>();
        slider.onValueChanged = new Slider.SliderEvent();
        slider.wholeNumbers = wholeNumbers;
        slider.minValue = min;
        slider.maxValue = max;
        // Assigned after the bounds, so the slider clamps it into min to max; with min 0, max 10
        // and value 15, it starts at 10.
        slider.value = value;
        slider.interactable = true;

        TMP_Text shown = null;
        // Only the first text named "Value" is kept, and only when valueText is given; every other
        // label is destroyed.
        foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
        {
            if (valueText != null && shown == null && text.name == "Value")
            {
                shown = text;
                continue;
            }
            // DestroyImmediate removes them now rather than at the end of the frame.
            UnityEngine.Object.DestroyImmediate(text.gameObject);
        }

        if (shown != null)
        {
            var tr = shown.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(1f, 0.5f);
            tr.pivot = new Vector2(0f, 0.5f);
            tr.anchoredPosition = new Vector2(12f, 0f);
            tr.sizeDelta = new Vector2(60f, 20f);
            shown.alignment = TextAlignmentOptions.Left;
            shown.gameObject.SetActive(true);
            // Reads the value after the slider's clamping and whole-number rounding, so the label
            // agrees with the bar.
            shown.text = valueText(slider.value);
        }

        // Runs on every change: the label first, then the caller's callback.
        slider.onValueChanged.AddListener(v => UiTemplates.Guard(() =>
        {
            if (shown != null)
            {
                shown.text = valueText(v);
            }
            if (onChanged != null)
            {
                onChanged(v);
            }
        }, "Slider"));

        UiTemplates.Place(go, parent, size);
        return slider;
    }

    /// <summary>
    /// A selection from a closed list, copied from the game's own drop-down
    /// and filled with the caller's options, translated.
    /// </summary>
    public static TMP_Dropdown CreateDropdown(Transform parent, IList<string> options, int selected, Action<int> onChanged, Vector2? size = null)
    {
        // Null or empty options throw, so the clamp below always has a valid range.
        if (options == null || options.Count == 0)
        {
            throw new ArgumentException("a dropdown needs at least one option", nameof(options));
        }

        if (!Available("CreateDropdown") || UiTemplates.Dropdown == null)
        {
            return null;
        }

        var go = UiTemplates.Copy(UiTemplates.Dropdown.gameObject, "Dropdown");
        var drop = go.GetComponent<TMP_Dropdown>();
        drop.onValueChanged = new TMP_Dropdown.DropdownEvent();

        // Every direct text child but the caption is removed.
        for (var i = go.transform.childCount - 1; i >= 0; i--)
        {
            // Children are walked from last to first, so removing one does not shift the indices
            // still to come. Only direct children are checked, and nothing is removed when there
            // is no caption.
            var child = go.transform.GetChild(i);
            if (child.GetComponent<TMP_Text>() != null && drop.captionText != null && child != drop.captionText.transform)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        // The template's options are cleared before the translated labels are added.
        drop.ClearOptions();
        var labels = new List<string>();
        foreach (var option in options)
        {
            labels.Add(UiTemplates.Translated(option));
        }
        drop.AddOptions(labels);
        // Out-of-range choices are clamped: 5 with three options selects 2, -1 selects 0.
        drop.value = Mathf.Clamp(selected, 0, options.Count - 1);
        drop.interactable = true;

        if (onChanged != null)
        {
            drop.onValueChanged.AddListener(i => UiTemplates.Guard(() => onChanged(i), "Dropdown"));
        }

        UiTemplates.Place(go, parent, size);

        // Refreshed after placing, so the caption shows the translated label of the chosen option.
        drop.RefreshShownValue();
        return drop;
    }

    /// <summary>
    /// A button that shows and rebinds a keyboard shortcut config entry.
    /// </summary>
    public static KeyField CreateKeyField(Transform parent, ConfigEntry<KeyboardShortcut> entry, Vector2? size = null)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // The public builders pass exactly one of the two entries; the other is null.
        return MakeKeyField(parent, entry, null, size);
    }

    /// <summary>
    /// As above, for a controller button entry.
    /// </summary>
    public static KeyField CreateGamepadField(Transform parent, ConfigEntry<GamepadChord> entry, Vector2? size = null)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        return MakeKeyField(parent, null, entry, size);
    }

    private static KeyField MakeKeyField(Transform parent, ConfigEntry<KeyboardShortcut> key, ConfigEntry<GamepadChord> pad, Vector2? size)
    {
        // A blank button holds the field. The default size is 200 by 40, and null is returned when
        // no button can be built.
        var square = CreateButton(parent, "", null, size ?? new Vector2(200f, 40f));
        if (square == null)
        {
            return null;
        }

        square.name = "KeyField";
        var field = square.gameObject.AddComponent<KeyField>();
        field.Setup(square, key, pad);
        return field;
    }

    /// <summary>
    /// Windows Escape may close, each listed once.
    /// </summary>
    private static readonly List<GameObject> EscapeWindows = [];

    /// <summary>
    /// Escape closes this window, the topmost one first, before it reaches the
    /// game's menu.
    /// </summary>
    public static void CloseOnEscape(GameObject window)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // Registering twice leaves one entry.
        if (!EscapeWindows.Contains(window))
        {
            EscapeWindows.Add(window);
        }
    }

    /// <summary>
    /// Input is refused for as long as this window is active.
    /// </summary>
    public static void BlockInputWhileActive(GameObject window)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // A HashSet, so registering the same window twice has no further effect.
        Blockers.Add(window);
    }

    /// <summary>Let input through again.</summary>
    public static void StopBlocking(GameObject window)
    {
        // An unregistered window is ignored.
        Blockers.Remove(window);
    }

    /// <summary>
    /// Whether any registered window is active, so the game's input is held back.
    /// </summary>
    public static bool IsBlockingInput
    {
        get
        {
            // With nothing registered, the common case, the set is not scanned.
            if (Blockers.Count == 0)
            {
                return false;
            }

            // A destroyed window compares equal to null under Unity's
            // operator; such entries are dropped here.
            Blockers.RemoveWhere(g => g == null);
            // activeInHierarchy is true only when the window and all its parents are active, so a
            // window under a hidden parent does not block.
            foreach (var window in Blockers)
            {
                if (window.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The player takes no input while one of our blocking windows is open.
    /// </summary>
    private static void TakeInputPostfix(ref bool __result)
    {
        // Only turns true into false; it never grants input the game refused. Both TakeInput
        // overloads share this postfix.
        if (__result && IsBlockingInput)
        {
            __result = false;
        }
    }

    /// <summary>
    /// After the camera's mouse capture, the cursor is freed and shown while
    /// one of our blocking windows is open.
    /// </summary>
    private static void MouseCapturePostfix()
    {
        // Runs after the game has set the cursor for this frame, so while a window blocks, its
        // choice wins each frame.
        if (!IsBlockingInput)
        {
            return;
        }

        // Free and visible rather than confined and hidden: an open window is a
        // pointer over a surface, not a mouse-look around the world.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

/// <summary>The game's two text fonts.</summary>
public enum GameFont { Averia, Norse }

/// <summary>Where the UI controls became ready: the title menu or a loaded world.</summary>
public enum UiScene { MainMenu, World }
