/*
 * Adds mod buttons to the game's title menu. Mods register MenuEntry objects through AddButton at
 * any time. MenuReady snapshots the game's active buttons, their navigation, spacing, height and
 * list position, and every later change calls Changed, which rebuilds from that snapshot. Build
 * copies the button named Settings, or the last game button, for each shown entry, slots the copy
 * after its anchor in sorted order, reorders the transforms, relinks controller navigation, writes
 * the new array into the game's field and refits the layout. MenuGone drops the buttons and keeps
 * the entries for the next time the menu appears.
 */
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI;

/// <summary>
/// The menu entries of mods. The main menu introduces the game before the first
/// world comes up, so its entries belong to the menu and not to a world.
/// </summary>
public static class MainMenu {
  /// <summary>
  /// Every registered entry in registration order, hidden ones included; Build's sort breaks ties
  /// by this order.
  /// </summary>
  private static readonly List<MenuEntry> Entries = new();
  /// <summary>
  /// Indexed by (int)MenuPlace; each place names the game button an entry goes after.
  /// </summary>
  private static readonly string[] Anchors = { "Start game", "Settings", "Credits" };

  private static FieldInfo _menuButtons;
  private static bool _active;
  private static GameMenu _menu;

  internal static void Init() {
    if (Session.IsHeadless) return;
    // Applies no patches, only checks that the UI module and the game's button-array field exist;
    // MenuReady does nothing unless these checks passed.
    _active = Patches.Apply("MainMenu", new(),
        new() {
          MemberInfoCheck.Module("UIMenu"),
          MemberInfoCheck.Field(typeof(FejdStartup), "m_menuButtons", out _menuButtons),
        });
  }

  /// <summary>
  /// NoInlining keeps GetCallingAssembly pointing at the mod that called, not at a method this was
  /// inlined into.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static MenuEntry AddButton(string text, Action onClick,
      MenuPlace place = MenuPlace.AfterSettings, int order = 0) {
    if (string.IsNullOrEmpty(text)) throw new ArgumentException("a menu entry needs a text", nameof(text));
    if (onClick == null) throw new ArgumentNullException(nameof(onClick));
    if (!Enum.IsDefined(typeof(MenuPlace), place)) throw new ArgumentOutOfRangeException(nameof(place));
    var entry = new MenuEntry(text, onClick, place, order, Assembly.GetCallingAssembly());
    Entries.Add(entry);
    Changed();
    return entry;
  }

  internal static void MenuReady(FejdStartup menu) {
    // Cleared first, so a snapshot that fails leaves Changed with no menu to build into.
    _menu = null;
    if (!_active || menu.m_menuList == null) return;
    var all = _menuButtons.GetValue(menu) as Button[];
    if (all == null) return;
    var state = new GameMenu { Menu = menu, List = (RectTransform)menu.m_menuList.transform };
    foreach (var button in all) {
      // Only active buttons enter the snapshot; Links stays parallel to Buttons by index.
      if (button == null || !button.gameObject.activeSelf) continue;
      state.Buttons.Add(button);
      state.Links.Add(button.navigation);
    }
    if (state.Buttons.Count == 0) return;
    // Measured from the first button: its parent's spacing and its own height are the baselines
    // Build scales from.
    state.Layout = state.Buttons[0].transform.parent.GetComponent<VerticalLayoutGroup>();
    state.Spacing = state.Layout != null ? state.Layout.spacing : 0;
    state.Height = ((RectTransform)state.Buttons[0].transform).rect.height;
    state.Position = state.List.anchoredPosition;
    _menu = state;
    Changed();
  }

  internal static void MenuGone() {
    _menu = null;
    // Their buttons left with the scene; the entries do not, and come back next
    // time the menu is shown.
    foreach (var entry in Entries) entry.Button = null;
  }

  internal static void Changed() {
    if (_menu == null || _menu.Menu == null) {
      // With no menu shown, removed entries are dropped at once and hidden ones wait for the next
      // build.
      Entries.RemoveAll(e => e.Removed);
      return;
    }
    try {
      Build();
    } catch (Exception ex) {
      Log.Error("The main menu entries of mods could not be shown: " + ex);
    }
  }

  private static void Build() {
    // Gone from the list before anything else looks at it.
    foreach (var entry in Entries)
      if (entry.Button != null && (entry.Removed || !entry.Visible)) {
        // Deactivated first because Destroy takes effect only at the end of the frame, and an
        // active child would still be laid out until then.
        entry.Button.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(entry.Button.gameObject);
        entry.Button = null;
      }
    Entries.RemoveAll(e => e.Removed);

    var shown = Entries.FindAll(e => e.Visible);
    var keys = new Dictionary<MenuEntry, MenuRules.Entry>();
    foreach (var entry in shown)
      keys[entry] = new MenuRules.Entry {
        Place = (int)entry.Place, Order = entry.Order, Owner = ContentRegistry.OwnerGuid(entry.Mod),
        Text = entry.Text
      };
    // Stable, so entries from one mod keep the order it gave them in.
    shown.Sort((a, b) => {
      var by = MenuRules.Compare(keys[a], keys[b]);
      // Ties fall back to registration order, which List.Sort alone doesn't keep.
      return by != 0 ? by : Entries.IndexOf(a).CompareTo(Entries.IndexOf(b));
    });

    var buttons = new List<Button>(_menu.Buttons);
    // Template copied for new buttons.
    var settings = Find("Settings") ?? _menu.Buttons[_menu.Buttons.Count - 1];
    // Walking backwards while inserting right after the same anchor leaves the entries in sorted
    // order: inserting C, then B, then A at one index reads A, B, C.
    for (var i = shown.Count - 1; i >= 0; i--) {
      var entry = shown[i];
      if (entry.Button == null) entry.Button = Make(entry, settings);
      SetText(entry.Button, entry.Text);
      var anchor = Find(Anchors[(int)entry.Place]);
      // The index is found in the growing list. If the anchor is missing, the entry goes at the
      // index the last game button started at.
      var at = anchor != null ? buttons.IndexOf(anchor) + 1 : _menu.Buttons.Count - 1;
      buttons.Insert(at, entry.Button);
    }
    // Back into the list and into the order things are found and walked by.
    foreach (var button in buttons) button.transform.SetAsLastSibling();
    Link(buttons);
    // Game code that reads this field now walks the mod buttons too.
    _menuButtons.SetValue(_menu.Menu, buttons.ToArray());

    // Fit works from the game's count, the new count and the original height. The layout step
    // becomes Spacing plus the fitted height: with height 40, spacing 10 and a fitted 32, spacing
    // is set to 2 and each step shrinks from 50 to 42.
    MenuRules.Fit(_menu.Buttons.Count, buttons.Count, _menu.Height,
        out var height, out var shift);
    if (_menu.Layout != null) _menu.Layout.spacing = _menu.Spacing + height - _menu.Height;
    // Offset from the saved position, so shifts from repeated builds never add up.
    _menu.List.anchoredPosition = _menu.Position + new Vector2(0, shift);
  }

  private static Button Find(string name) {
    foreach (var button in _menu.Buttons)
      if (button != null && button.name == name) return button;
    return null;
  }

  private static Button Make(MenuEntry entry, Button template) {
    var copy = UiTemplates.Copy(template.gameObject, "Runeskald: " + entry.Text);
    var button = copy.GetComponent<Button>();
    // A fresh event drops every listener copied from the template.
    button.onClick = new Button.ButtonClickedEvent();
    // Outlives whatever scene created it, so it guards itself.
    button.onClick.AddListener(() =>
        UiTemplates.Guard(entry.OnClick, "The menu entry '" + entry.Text + "' of " + entry.Mod.GetName().Name));
    button.interactable = true;
    // Parented beside the template, so the same layout group places it.
    copy.transform.SetParent(template.transform.parent, false);
    return button;
  }

  private static void SetText(Button button, string text) {
    var label = button.GetComponentInChildren<TMP_Text>(true);
    if (label == null || global::Localization.instance == null) return;
    // Uncached first, so Localize handles the new text rather than a stored one.
    global::Localization.instance.RemoveTextFromCache(label);
    label.text = text;
    global::Localization.instance.Localize(button.transform);
  }

  private static void Link(List<Button> all) {
    var first = _menu.Buttons[0];
    var last = _menu.Buttons[_menu.Buttons.Count - 1];
    for (var i = 0; i < all.Count; i++) {
      // This is -1 for a mod button, which then starts from the first game button's navigation.
      var own = _menu.Buttons.IndexOf(all[i]);
      var nav = _menu.Links[Math.Max(own, 0)];
      nav.mode = Navigation.Mode.Explicit;
      // At either end, a wrap the game pointed at its own last or first button now points at the
      // new last or first button; any other target stays as it was.
      nav.selectOnUp = i > 0 ? all[i - 1] : Outer(_menu.Links[0].selectOnUp, last, all[all.Count - 1]);
      nav.selectOnDown = i < all.Count - 1 ? all[i + 1]
          : Outer(_menu.Links[_menu.Links.Count - 1].selectOnDown, first, all[0]);
      all[i].navigation = nav;
    }
  }

  private static Selectable Outer(Selectable was, Button gameEnd, Button newEnd) =>
      was == gameEnd ? newEnd : was;

  /// <summary>
  /// The game's menu as MenuReady found it; every Build starts again from these values.
  /// </summary>
  private sealed class GameMenu {
    internal FejdStartup Menu;
    internal RectTransform List;
    internal readonly List<Button> Buttons = new();
    internal readonly List<Navigation> Links = new();
    internal VerticalLayoutGroup Layout;
    internal float Spacing;
    internal float Height;
    internal Vector2 Position;
  }

  /// <summary>
  /// Counts hidden entries; removed ones are gone after any Changed call.
  /// </summary>
  internal static int Count => Entries.Count;
}

/// <summary>A button in the main menu.</summary>
public sealed class MenuEntry {
  internal readonly Action OnClick;
  internal readonly MenuPlace Place;
  internal readonly int Order;
  internal readonly Assembly Mod;
  private string _text;
  private bool _visible = true;
  /// <summary>
  /// Set by Remove; the entry leaves Entries in the Changed call that Remove makes.
  /// </summary>
  internal bool Removed;

  internal MenuEntry(string text, Action onClick, MenuPlace place, int order, Assembly mod) {
    _text = text ?? "";
    OnClick = onClick;
    Place = place;
    Order = order;
    Mod = mod;
  }

  public string Text {
    get => _text;
    set {
      // Null becomes an empty text, and every set rebuilds the menu if one is shown.
      _text = value ?? "";
      MainMenu.Changed();
    }
  }

  public bool Visible {
    get => _visible;
    set {
      if (_visible == value) return;
      _visible = value;
      MainMenu.Changed();
    }
  }

  public void Remove() {
    if (Removed) return;
    Removed = true;
    MainMenu.Changed();
  }

  /// <summary>
  /// Null whenever no menu is shown or the entry is hidden or removed.
  /// </summary>
  public Button Button { get; internal set; }
}

/// <summary>Where an entry goes in the title menu: after the game button of the same index in Anchors.</summary>
public enum MenuPlace { AfterStartGame, AfterSettings, AfterCredits }
