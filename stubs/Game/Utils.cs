/*
 * Stand-in for the game's Utils and FileHelpers: not the real game, only what Runeskald calls.
 * GetSaveDataPath gives the folder of saved games (settable by the host, one folder per file
 * source); GetPrefabName gives an object's prefab name without Unity's copy suffixes.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>Where the game keeps its files.</summary>
public static class FileHelpers {
    public enum FileSource {
        Auto,
        Local,
        Legacy,
        Cloud
    }
}

/// <summary>Small helpers of the game.</summary>
public static class Utils {
    /// <summary>Host API: the save data root; default "savedata" next to the running program.</summary>
    public static string StandInSaveDataPath = Path.Combine(AppContext.BaseDirectory, "savedata");

    /// <summary>The save data folder; the legacy source is the root, others a sub-folder named after it.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) {
        if (fileSource == FileHelpers.FileSource.Legacy || fileSource == FileHelpers.FileSource.Auto) return StandInSaveDataPath;
        return Path.Combine(StandInSaveDataPath, fileSource.ToString().ToLowerInvariant());
    }

    /// <summary>The name up to the first "(" (so "Sword(Clone)" gives "Sword"), trimmed.</summary>
    public static string GetPrefabName(string name) {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }
}

/// <summary>Stand-in for the game's string extensions: the stable name hash (the same function as Runeskald.Pure.GameHash).</summary>
public static class StringExtensionMethods {
    public static int GetStableHashCode(this string s) => Runeskald.Pure.GameHash.Of(s);
}
