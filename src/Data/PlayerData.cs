/*
 * Keeps each mod's values in a Player's m_customData under a "modId/" prefix. Init hooks
 * Player.Load after it runs and Player.Save before it runs, and raises Loaded and Saving from
 * those hooks. For hands out a ModPlayerData, which looks up its dictionary on each call, either
 * on the given player or on whoever is the local player at that moment.
 */
namespace Runeskald.Data;

using System;
using System.Collections.Generic;
using System.Globalization;
using Runeskald.Core;
using Runeskald.Pure;

/// <summary>
/// Per-character values, saved with the character and gone with it.
/// <code>
/// var data = PlayerData.For(GUID);
/// data.Set("visited-fossil-valley", true);
/// PlayerData.Loaded += p => { if (PlayerData.For(GUID, p).GetBool("visited-fossil-valley", false)) { ... } };
/// </code>
/// </summary>
public static class PlayerData {
  /// <summary>After the player is loaded - the moment to read them.</summary>
  public static event Action<Player> Loaded;

  /// <summary>
  /// Before the player is saved - the moment to write them. The argument is
  /// the player being saved.
  /// </summary>
  public static event Action<Player> Saving;

  /// <summary>
  /// Load is hooked in a postfix, not a prefix: <c>Load(ZPackage)</c> is what
  /// fills <c>m_customData</c>, so a prefix would run <c>Loaded</c> before
  /// the saved values are there.
  /// </summary>
  internal static void Init() {
    // Save is hooked as a prefix, so values set in a Saving handler are already in m_customData
    // when Save writes it.
    Patches.Apply("PlayerData", new List<PatchSpec> {
      PatchSpec.Of(typeof(Player), "Load", new[] { typeof(ZPackage) }, PatchKind.Postfix, typeof(PlayerData), nameof(LoadPostfix), HarmonyLib.Priority.Normal),
      PatchSpec.Of(typeof(Player), "Save", new[] { typeof(ZPackage) }, PatchKind.Prefix, typeof(PlayerData), nameof(SavePrefix), HarmonyLib.Priority.Normal),
    }, null);
  }

  /// <summary>
  /// Start here. The keys are prefixed with modId, so one mod does not read
  /// or overwrite another's values. Works on the local player.
  /// </summary>
  public static ModPlayerData For(string modId) {
    // '/' is refused because it ends the prefix. Without this check, mod "a" with key "b/c" and
    // mod "a/b" with key "c" would both store "a/b/c".
    if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0) throw new ArgumentException("modId is empty or contains '/'");
    // With no player given, the view follows Player.m_localPlayer at each call rather than the
    // player loaded now.
    return new ModPlayerData(modId, null);
  }

  /// <summary>
  /// For a given player, such as the one passed to the <see cref="Loaded"/>
  /// and <see cref="Saving"/> handlers. <see cref="For(string)"/> works on
  /// <see cref="Player.m_localPlayer"/>.
  /// </summary>
  public static ModPlayerData For(string modId, Player player) {
    if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0) throw new ArgumentException("modId is empty or contains '/'");
    return new ModPlayerData(modId, player);
  }

  /// <summary>
  /// The patched player is passed on, so handlers should use For(modId, player) rather than the
  /// local player.
  /// </summary>
  private static void LoadPostfix(Player __instance) => SafeEvents.Invoke(Loaded, __instance, "PlayerData.Loaded");
  private static void SavePrefix(Player __instance) => SafeEvents.Invoke(Saving, __instance, "PlayerData.Saving");
}

/// <summary>
/// One mod's view of a player's custom data - the given player, or the
/// local player if none was given. With no player, reads return the
/// fallback and writes return false.
/// </summary>
public sealed class ModPlayerData {
  #region Fields

  private readonly string _prefix;
  private readonly Player _player;

  #endregion

  internal ModPlayerData(string modId, Player player) {
    _prefix = modId + "/";
    _player = player;
  }

  private Dictionary<string, string> Store {
    get {
      // This is resolved on every access. A view made before login starts working once a local
      // player exists, while a view for a given player never switches to another.
      var p = _player != null ? _player : Player.m_localPlayer;
      return p != null ? p.m_customData : null;
    }
  }

  /// <summary>False with no player or before they are loaded.</summary>
  public bool Available => Store != null;

  public string Get(string key, string fallback = null) {
    var d = Store;
    return d != null && d.TryGetValue(_prefix + key, out var v) ? v : fallback;
  }

  public int GetInt(string key, int fallback) =>
    int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

  public float GetFloat(string key, float fallback) =>
    float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

  public bool GetBool(string key, bool fallback) {
    var v = Get(key);
    // The reading matches item values: "1" or "true", in any case, is true, and any other stored
    // text is false.
    return v == null ? fallback : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>False with no player. A null Value removes the key.</summary>
  public bool Set(string key, string value) {
    // An empty key would write the bare prefix, so this throws instead of returning false.
    if (string.IsNullOrEmpty(key)) throw new ArgumentException("key is empty");
    var d = Store;
    if (d == null) return false;
    // A null value removes and any other value overwrites. True is returned even when the key to
    // remove was absent.
    if (value == null) d.Remove(_prefix + key);
    else d[_prefix + key] = value;
    return true;
  }

  public bool Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
  public bool Set(string key, float value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));
  public bool Set(string key, bool value) => Set(key, value ? "1" : "0");

  public bool Remove(string key) {
    var d = Store;
    // The result is false both when there is no player and when the key was not there.
    return d != null && d.Remove(_prefix + key);
  }

  /// <summary>This mod's keys, with the prefix removed.</summary>
  public List<string> Keys {
    get {
      var list = new List<string>();
      var d = Store;
      if (d == null) return list;
      // The prefix match is ordinal. For modId "m", key "m/x" gives "x", while "mx" and "m2/x" are
      // left out.
      foreach (var k in d.Keys) if (k.StartsWith(_prefix, StringComparison.Ordinal)) list.Add(k.Substring(_prefix.Length));
      return list;
    }
  }
}
