/*
 * Stores each mod's values in an item's m_customData under keys with a per-mod prefix.
 * ItemValues.For validates the mod id and the item and hands out a ModItemData. That object reads
 * through Get and the typed parsers and writes through Set, where ItemKeyRules decides whether a
 * write is allowed. Typed values are stored as invariant-culture strings.
 */
namespace Runeskald.Data;

using System;
using System.Collections.Generic;
using System.Globalization;
using Runeskald.Core;
using Runeskald.Pure;

/// <summary>
/// Per-item values written by more than one mod: an upgrade charge count,
/// a stat a mod computed, whatever the mod wants on the item.
/// <code>
/// var data = ItemValues.For(GUID, item);
/// data.Set("charges", 3);
/// var charges = data.GetInt("charges", 0);
/// </code>
/// </summary>
public static class ItemValues {
  /// <summary>
  /// Start here. The keys are prefixed from modId, so one mod does not
  /// read or overwrite another's values. An invalid modId throws.
  /// </summary>
  public static ModItemData For(string modId, global::ItemDrop.ItemData item) {
    var bad = ItemKeyRules.CheckModId(modId);
    // A non-null message from CheckModId means the id is refused, and that message becomes the
    // exception text.
    if (bad != null) throw new ArgumentException(bad);
    if (item == null) throw new ArgumentNullException(nameof(item));
    return new ModItemData(modId, item);
  }

  /// <summary>
  /// Whether the item stacks. Values written on a stackable item live on
  /// the whole stack, not on one item.
  /// </summary>
  public static bool IsStackable(global::ItemDrop.ItemData item) {
    // A null item or null shared data counts as not stackable, and a max stack of 1 is a single
    // item.
    return item != null && item.m_shared != null && item.m_shared.m_maxStackSize > 1;
  }
}

/// <summary>
/// One mod's view of one item's custom data. Reading a value a mod never
/// wrote returns the fallback and never throws.
/// </summary>
public sealed class ModItemData {
  #region Fields

  private readonly string _modId;
  private readonly string _prefix;
  private readonly global::ItemDrop.ItemData _item;

  #endregion

  internal ModItemData(string modId, global::ItemDrop.ItemData item) {
    _modId = modId;
    _prefix = ItemKeyRules.Prefix(modId);
    _item = item;
  }

  /// <summary>The item these values are stored on.</summary>
  public global::ItemDrop.ItemData Item => _item;

  public string Get(string key, string fallback = null) {
    var d = _item.m_customData;
    // The stored key is the prefix plus the caller's key. A null key or a missing dictionary gives
    // the fallback.
    return d != null && key != null && d.TryGetValue(_prefix + key, out var v) ? v : fallback;
  }

  /// <summary>
  /// A failed parse gives the fallback. A stored "3" reads as 3, while a stored "3.5" or "x" gives
  /// the fallback, because only integer style is accepted.
  /// </summary>
  public int GetInt(string key, int fallback) =>
    int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

  public float GetFloat(string key, float fallback) =>
    float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

  public bool GetBool(string key, bool fallback) {
    var v = Get(key);
    // Only "1" or "true", in any case, reads as true. A stored "0", "yes" or any other text reads
    // as false, and a missing key gives the fallback.
    return v == null ? fallback : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>False if the key is not a key this mod may write. A null value removes the key.</summary>
  public bool Set(string key, string value) {
    // The dictionary is created before the rule check, so CheckWrite always gets one; a refused
    // write can therefore leave an empty dictionary on the item.
    if (_item.m_customData == null) _item.m_customData = new Dictionary<string, string>();
    var refuse = ItemKeyRules.CheckWrite(_modId, key, value, _item.m_customData);
    if (refuse != null) {
      Log.WarnOnce("ItemValues|" + _modId + "|" + refuse, "ItemValues: " + _modId + " could not write: " + refuse + ".");
      return false;
    }
    if (value == null) {
      _item.m_customData.Remove(_prefix + key);
      return true;
    }
    if (ItemValues.IsStackable(_item)) {
      // The write still goes ahead after this warning, which appears once per mod.
      Log.WarnOnce("ItemValues|stack|" + _modId, ItemKeyRules.StackWarning(_modId, _item.m_shared.m_name, _item.m_shared.m_maxStackSize));
    }
    _item.m_customData[_prefix + key] = value;
    return true;
  }

  public bool Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
  /// <summary>
  /// "R" is the round-trip format, so GetFloat reads back the same float that was written.
  /// </summary>
  public bool Set(string key, float value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));
  public bool Set(string key, bool value) => Set(key, value ? "1" : "0");

  public bool Remove(string key) => key != null && _item.m_customData != null && _item.m_customData.Remove(_prefix + key);

  /// <summary>This mod's keys on the item, with the prefix removed.</summary>
  public List<string> Keys => ItemKeyRules.Keys(_modId, _item.m_customData);
}
