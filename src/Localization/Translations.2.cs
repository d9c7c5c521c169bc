/*
 * Keeps a per-language table of mod translation entries and copies it into the game's Localization
 * table whenever entries are added and whenever that table is rebuilt. Entries arrive through Add
 * and LoadModFiles, which reads loose JSON files and embedded resources, and all of them pass
 * through AddInternal into Words. ApplyNow and the SetupLanguage postfix both end in Inject.
 * Inject writes English entries first, then the active language's entries, then empties the game's
 * render cache and raises LanguageApplied. Init must run first: until Patches.Apply succeeds and
 * fills the reflected fields, ApplyNow returns without touching anything, and added entries only
 * wait in Words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using Runeskald.Core;

namespace Runeskald.Localization
{
    /// <summary>
    /// Translation entries that keep working when the game switches language.
    /// <para>
    /// Vanilla Valheim builds its whole translation table inside
    /// <c>Localization.SetupLanguage()</c>. An entry added any other way is lost the
    /// moment the table is rebuilt, and the mod's keys come out as raw text. This
    /// library keeps the entries in its own table and puts them back every time the
    /// vanilla table is rebuilt.
    /// </para>
    /// A Valheim translation key may carry a <c>$</c> prefix; it is stripped, so
    /// <c>"$item_axe"</c> and <c>"item_axe"</c> name the same entry.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// The language entries fall back to when the active language has no entry
        /// with that key. Valheim's own name for English.
        /// </summary>
        public const string Fallback = "English";

        // Reflection into Localization is resolved once; the game can rename these
        // fields in a future update. A reflection miss disables only this library;
        // the rest of Runeskald keeps running.
        private static FieldInfo _instanceField;
        /// <summary>
        /// Filled by Init's member checks; Inject reads the game's m_translations through this, so
        /// Inject is only reached once Apply has succeeded.
        /// </summary>
        private static FieldInfo _translationsField;
        /// <summary>
        /// Optional, as is _evictAll below: when m_cache or its parameterless EvictAll is not found
        /// they stay null, and Inject skips the cache eviction.
        /// </summary>
        private static FieldInfo _cacheField;
        private static MethodInfo _evictAll;

        /// <summary>
        /// Raised after every language switch, once the entries have been put back
        /// into the table.
        /// </summary>
        public static event Action LanguageApplied;

        /// <summary>
        /// The patch list and the member checks go to Patches.Apply together; a false result leaves
        /// every reflected member unused and ApplyNow inert.
        /// </summary>
        internal static void Init()
        {
            // Resolved BEFORE the patch is applied: if a member moved, nothing is
            // patched and the target's own table stays untouched.
            if (!Patches.Apply("Localization", new List<PatchSpec> {
                PatchSpec.Of(typeof(global::Localization), "SetupLanguage",
                    new[] { typeof(string) }, PatchKind.Postfix,
                    typeof(Translations), "SetupLanguagePostfix", 400),
            }, new List<MemberInfoCheck> {
                MemberInfoCheck.Field(typeof(global::Localization), "m_instance", out _instanceField),
                MemberInfoCheck.Field(typeof(global::Localization), "m_translations", out _translationsField),
            }))
            {
                // Returning here also skips the m_cache lookup, so a failed Apply leaves _evictAll
                // null.
                return;
            }

            // m_cache is looked up outside the required checks, so its absence does not stop the
            // patch.
            _cacheField = typeof(global::Localization).GetField(
                "m_cache", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_cacheField != null)
            {
                _evictAll = _cacheField.FieldType.GetMethod(
                    "EvictAll", new Type[0]);
            }

            // A restart, or a plugin loaded later than ours, where the first
            // SetupLanguage() has already happened: put the entries in now instead of
            // waiting for the next language switch.
            ApplyNow();
        }

        /// <summary>
        /// Add one translation entry and apply it right away.
        /// </summary>
        /// <param name="language">The language the entry belongs to.</param>
        /// <param name="key">The key, with or without the <c>$</c> prefix.</param>
        /// <param name="text">The translation.</param>
        public static void Add(string language, string key, string text)
        {
            // Applies at once, so an entry added mid-game shows without waiting for a language
            // switch; each call re-injects every stored entry of English and of the active
            // language.
            AddInternal(language, key, text);
            ApplyNow();
        }

        /// <summary>
        /// Add several translations of one language in one call.
        /// </summary>
        public static void Add(string language, IDictionary<string, string> words)
        {
            // An empty language, or an empty key inside words, makes AddInternal throw partway
            // through; entries taken before it stay in Words and go in with the next ApplyNow.
            if (words == null)
                throw new ArgumentNullException("words");

            foreach (KeyValuePair<string, string> pair in words)
            {
                AddInternal(language, pair.Key, pair.Value);
            }
            // One ApplyNow for the whole batch instead of one per entry.
            ApplyNow();
        }

        /// <summary>
        /// Load translation files shipped with a mod. Two layouts are understood:
        /// <code>
        /// PluginPath/Translations/English.json                 &lt;- the file name is the language
        /// PluginPath/Translations/English/anything.json        &lt;- the folder name is the language
        /// </code>
        /// Returns the number of entries taken in.
        /// </summary>
        public static int LoadModFiles(Assembly mod = null)
        {
            // GetCallingAssembly is the assembly whose code called this method, so a mod calling
            // LoadModFiles() without an argument loads its own files.
            mod = mod ?? Assembly.GetCallingAssembly();

            int loaded = 0;
            // Path.GetDirectoryName(mod.Location) is the folder of the mod's DLL; Translations
            // sits beside it.
            string directory = Path.Combine(Path.GetDirectoryName(mod.Location), "Translations");
            if (Directory.Exists(directory))
            {
                // Top level: the file name is the language, so Translations/German.json feeds
                // German.
                foreach (string file in Directory.GetFiles(directory, "*.json"))
                {
                    loaded += LoadFile(Path.GetFileNameWithoutExtension(file), file);
                }
                // Files are read in the order GetFiles returns them, and AddInternal overwrites,
                // so where two files set the same key of one language the one read last wins.
                foreach (string sub in Directory.GetDirectories(directory))
                {
                    // Subfolders are searched to any depth, but the language is the name of the
                    // folder directly under Translations: Translations/German/items/tools.json
                    // still feeds German.
                    foreach (string file in Directory.GetFiles(sub, "*.json", SearchOption.AllDirectories))
                    {
                        loaded += LoadFile(Path.GetFileName(sub), file);
                    }
                }
            }

            // Embedded translations: manifest resources of the mod DLL ending in
            // .Translations.<Language>.json.
            foreach (string resource in mod.GetManifestResourceNames())
            {
                // Both tests ignore case; a resource that passes them still needs
                // LanguageFromResource to name a language, or it is skipped with a warning.
                if (resource.IndexOf(".Translations.", StringComparison.OrdinalIgnoreCase) < 0 ||
                    !resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string language = Pure.TranslationNames.LanguageFromResource(resource);
                if (language == null)
                {
                    Log.Warn("Translation resource '" + resource +
                        "' has no language in its name (expected *.Translations.<Language>.json); skipped.");
                    continue;
                }

                // A failing resource is logged and skipped, and the remaining resources are still
                // read.
                try
                {
                    using (Stream stream = mod.GetManifestResourceStream(resource))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // The resource name is passed as the source, so log lines point at the
                        // resource rather than at a file path.
                        loaded += LoadJson(language, reader.ReadToEnd(), resource);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Translation resource '" + resource + "' could not be read: " + ex.Message);
                }
            }

            // Entries from files and resources are applied in one go; loaded counts the JSON
            // entries read, including ones that replaced an earlier entry.
            ApplyNow();
            return loaded;
        }

        /// <summary>
        /// Read errors end here, and so do exceptions from AddInternal such as an empty key in the
        /// file: the file counts as 0, even though entries taken before the failure stay in Words.
        /// </summary>
        private static int LoadFile(string language, string path)
        {
            try
            {
                return LoadJson(language, File.ReadAllText(path), path);
            }
            catch (Exception ex)
            {
                Log.Error("Translation file '" + path + "' could not be read: " + ex.Message);
                return 0;
            }
        }

        private static int LoadJson(string language, string json, string source)
        {
            Dictionary<string, string> words;
            try
            {
                // Only a flat object with string values fits; a JSON literal null gives null
                // words, which is counted as 0 below.
                words = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
            catch (Exception ex)
            {
                Log.Error("Translation file '" + source + "' is not a JSON object of strings: " + ex.Message);
                return 0;
            }
            if (words == null)
                return 0;

            foreach (KeyValuePair<string, string> pair in words)
            {
                AddInternal(language, pair.Key, pair.Value);
            }
            // Counts every pair in the object, JSON null values included, since AddInternal stores
            // those as empty text.
            return words.Count;
        }

        /// <summary>
        /// The only writer of Words; every public path goes through here, so the checks and the '$'
        /// stripping hold for all entries.
        /// </summary>
        private static void AddInternal(string language, string key, string text)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key))
                throw new ArgumentException("language and key are required");

            // '$' marks "translate this" in Valheim's markup, so a key still carrying
            // it names the same entry.
            if (key[0] == '$')
                key = key.Substring(1);

            Dictionary<string, string> table;
            // Languages are matched ignoring case through Words' comparer, keys inside one
            // language ordinally: "English" and "english" share a table, "Item" and "item" do not.
            if (!Words.TryGetValue(language, out table))
            {
                Words[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // A later add with the same language and key replaces the earlier text; null text is
            // stored as an empty string.
            table[key] = text ?? "";
        }

        /// <summary>
        /// Resolve a key the way <c>Localization.Localize</c> does, for mods that want
        /// the translation without an event or a UI text sync.
        /// </summary>
        public static string Localize(string text)
        {
            // Before the game has created its Localization instance, the text comes back
            // unchanged.
            global::Localization instance = global::Localization.instance;
            if (instance == null)
                return text;
            return instance.Localize(text);
        }

        // Postfix on Localization.SetupLanguage(string), which rebuilds the whole
        // table.
        private static void SetupLanguagePostfix(global::Localization __instance, string language)
        {
            // Runs after the game has filled its fresh table, so the injected entries land on top
            // of it.
            Inject(__instance, language);
        }

        // Puts the entries into the table of an already existing Localization
        // instance, if there is one.
        private static void ApplyNow()
        {
            // Nothing is touched unless Patches reports the Localization group active and
            // m_instance was resolved; until then entries only wait in Words.
            if (!Patches.IsActive("Localization") || _instanceField == null)
                return;

            // m_instance is read through reflection; it is null before the game creates
            // Localization, and in that case the postfix injects later.
            global::Localization loc = _instanceField.GetValue(null) as global::Localization;
            if (loc != null)
                Inject(loc, loc.GetSelectedLanguage());
        }

        /// <summary>
        /// Example: Words holds English {axe: "Axe", bow: "Bow"} and German {axe: "Axt"}. For
        /// "German" with a table lacking both keys, the English pass adds axe and bow, then the
        /// German pass replaces axe with "Axt", and bow stays "Bow".
        /// </summary>
        private static void Inject(global::Localization loc, string language)
        {
            try
            {
                Dictionary<string, string> table =
                    _translationsField.GetValue(loc) as Dictionary<string, string>;
                // A table of another type, or none at all, leaves the game untouched and raises no
                // event.
                if (table == null)
                    return;

                Dictionary<string, string> words;
                // English goes first so it fills keys the active language does not translate; when
                // English itself is active, it overwrites whatever the game loaded.
                if (Words.TryGetValue(Fallback, out words))
                {
                    foreach (KeyValuePair<string, string> pair in words)
                    {
                        // An entry the active language already translates keeps its
                        // own translation.
                        if (string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase) ||
                            !table.ContainsKey(pair.Key))
                        {
                            table[pair.Key] = pair.Value;
                        }
                    }
                }
                // Skipped for English, whose table the first pass already wrote with overwriting.
                if (!string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase) &&
                    Words.TryGetValue(language, out words))
                {
                    foreach (KeyValuePair<string, string> pair in words)
                    {
                        // Active-language entries always overwrite, including entries the game
                        // itself loaded under that key.
                        table[pair.Key] = pair.Value;
                    }
                }

                // Localization caches what it has rendered; without this the old
                // wording survives no matter what we put into the table.
                if (_evictAll != null)
                {
                    // Invoked on the m_cache object of this particular Localization instance.
                    _evictAll.Invoke(_cacheField.GetValue(loc), null);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and LanguageApplied is not raised; part of the entries may
                // already be in the table.
                Log.Error("Adding translations failed: " + ex);
                return;
            }

            // Reached from ApplyNow as well as from the postfix, so handlers also run when entries
            // are added mid-game.
            SafeEvents.Invoke(LanguageApplied, "Translations.LanguageApplied");
        }

        /// <summary>
        /// Maps a language, matched ignoring case, to its entries; the inner maps are created in
        /// AddInternal.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Words =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
