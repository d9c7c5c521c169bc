/*
 * Stand-in for the game's Localization: not the real game, only the members Runeskald calls. The
 * settings hold the game's text files (CSV: "key,English,German,..." then one word a row, cells
 * without quotes); SetupLanguage reads the chosen column, English first, into m_translations,
 * and Localize replaces "$word" tokens from that table, and a "$KEY_<button>" token with the key
 * bound to that button (a component keeps the text it was first localized from until
 * RemoveTextFromCache).
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UnityEngine {
    public class TextAsset : Object {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}

public class LocalizationSettings : ScriptableObject {
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public class Localization {
    public class Cache {
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        public void EvictAll() => Texts.Clear();
    }

    private static Localization m_instance;
    private static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    public static event Action OnLanguageChange;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly Cache m_cache = new Cache();
    private string m_language = "English";
    private List<string> m_languages;

    public static Localization instance {
        get {
            if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage("English"); }
            return m_instance;
        }
    }

    /// <summary>The game's text files, set by the host before the first use.</summary>
    public static List<TextAsset> StandInFiles => m_localizationSettings.Localizations;

    public string GetSelectedLanguage() => m_language;

    /// <summary>The languages of the game's files, read once; the list itself is handed out, as the game does.</summary>
    public List<string> GetLanguages() {
        if (m_languages != null) return m_languages;
        var list = m_languages = new List<string>();
        foreach (var ta in m_localizationSettings.Localizations) {
            var header = ta.text.Split('\n')[0].TrimEnd('\r').Split(',');
            for (int i = 1; i < header.Length; i++) if (!list.Contains(header[i].Trim())) list.Add(header[i].Trim());
        }
        if (!list.Contains("English")) list.Insert(0, "English");
        return list;
    }

    public bool SetupLanguage(string language) {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        foreach (var ta in m_localizationSettings.Localizations) {
            LoadCSV(ta, "English");
            if (language != "English") LoadCSV(ta, language);
        }
        OnLanguageChange?.Invoke();
        return true;
    }

    public bool LoadCSV(TextAsset file, string language) {
        var lines = file.text.Replace("\r", "").Split('\n');
        int column = Array.IndexOf(Array.ConvertAll(lines[0].Split(','), c => c.Trim()), language);
        if (column < 1) return false;
        for (int i = 1; i < lines.Length; i++) {
            var cells = lines[i].Split(',');
            if (cells.Length > column && cells[0].Length > 0 && cells[column].Trim().Length > 0)
                m_translations[cells[0].Trim()] = cells[column].Trim();
        }
        return true;
    }

    /// <summary>Forgets the text a component was localized from, so its next Localize reads its new text.</summary>
    public void RemoveTextFromCache(TMPro.TMP_Text text) => m_localizedTexts.Remove(text);
    private readonly Dictionary<TMPro.TMP_Text, string> m_localizedTexts = new Dictionary<TMPro.TMP_Text, string>();

    public string Localize(string text) {
        if (string.IsNullOrEmpty(text)) return text;
        if (m_cache.Texts.TryGetValue(text, out var done)) return done;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++) {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(i + 1, end - i - 1);
            if (word.StartsWith("KEY_", StringComparison.Ordinal)) sb.Append(ZInput.instance.GetBoundKeyString(word.Substring(4)));
            else sb.Append(m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]");
            i = end - 1;
        }
        return m_cache.Texts[text] = sb.ToString();
    }

    public void Localize(Transform root) {
        foreach (var t in root.GetComponentsInChildren<TMPro.TMP_Text>(true)) {
            if (!m_localizedTexts.TryGetValue(t, out var source)) m_localizedTexts[t] = source = t.text;
            t.text = Localize(source);
        }
    }
}
