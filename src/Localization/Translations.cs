/*
 * Collects translated words from code, mod folders, embedded resources and the players' folder
 * into one table kept by owner, language and key, and writes the words of the selected language's
 * chain into the game's live dictionary. Init checks the game's private fields and patches
 * SetupLanguage with a postfix, so each language load ends in Inject. It then reads the players'
 * files and applies them at once, in case the game already has an instance. Add, AddLanguage,
 * LoadModFiles and Remove change the table or the added languages, then write into the live
 * language through ApplyOne, ApplyNow or TakeOut. Written records each text this code put into the
 * dictionary, so a later pass can tell its own words from the game's. Problems gather in a capped
 * list that the console command prints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Newtonsoft.Json;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Localization
{
    /// <summary>
    /// Translation files: your own words that the game shows instead of its own,
    /// for the game's languages and for new languages. A word is written into
    /// the game's live dictionary (<c>m_translations</c>) after the game has
    /// filled it, and the cache is emptied so the word is read again. Words a
    /// language does not have come from its base language and from English.
    ///
    /// Files: a <c>Translations</c> folder next to a mod's dll and resources
    /// named <c>*.Translations.*</c> in it; players' own corrections in
    /// <c>BepInEx/config/Runeskald/Translations</c>. Formats are .yaml, .yml,
    /// .json, .csv and .tsv.
    ///
    /// Keys: plain LocKeys; a "$" before a key (as in the game's own files) is
    /// taken off.
    ///
    /// Adding: AddLanguage makes a new language, Add gives it its words.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// The language used when a language has no word.
        /// </summary>
        public const string Fallback = "English";

        /// <summary>
        /// Raised after words were written into the game's live language.
        /// </summary>
        public static event Action LanguageApplied;

        /// <summary>
        /// A file entry with this key gives no word but the base language of the new language the
        /// same file defines; Load reads it in a first pass and never stores it as a word.
        /// </summary>
        private const string BaseLanguageKey = "language_base";
        /// <summary>
        /// Problem stops adding lines once the list holds this many; the warnings Load and
        /// CheckLanguages write to the log still appear.
        /// </summary>
        private const int MaxProblems = 500;

        internal static string PlayersFolder
        {
            // Two nested two-argument Path.Combine calls; with Paths.ConfigPath being
            // BepInEx/config this gives BepInEx/config/Runeskald/Translations.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "Runeskald"), "Translations"); }
        }

        internal static void Init()
        {
            // The three private fields every later step reads; Patches.Apply gets them as checks,
            // and the out arguments hold the FieldInfo that Live, Inject, TakeOut and
            // LoadGameTexts use.
            var checks = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Field(typeof(global::Localization), "m_instance", out _instanceField),
                MemberInfoCheck.Field(typeof(global::Localization), "m_translations", out _translationsField),
                MemberInfoCheck.Field(typeof(global::Localization), "m_localizationSettings", out _settingsField),
            };
            // Postfix on SetupLanguage(string) at priority 400, so each time the game loads a
            // language its own texts are in before the words here are merged on top.
            var patches = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(global::Localization), "SetupLanguage", new[] { typeof(string) },
                    PatchKind.Postfix, typeof(Translations), "SetupLanguagePostfix", HarmonyLib.Priority.Normal),
            };
            // When Apply returns false nothing below runs: no players' files are read and no cache
            // method is looked up.
            if (!Patches.Apply("Localization", patches, checks))
                return;

            // The cache is optional: when it is there, EvictAll empties it.
            _cacheField = typeof(global::Localization).GetField("m_cache",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Without EvictAll, Evict does nothing.
            if (_cacheField != null)
                _evictAll = _cacheField.FieldType.GetMethod("EvictAll", Type.EmptyTypes);
            // Players' words are stored before ApplyNow, so the first write already includes them.
            LoadPlayersFiles();
            // The game may already have an instance.
            ApplyNow();
        }

        #region Contributing

        /// <summary>
        /// A word, in a language, for a key. A mod's replacement of another
        /// mod's word is logged once; the console command "runeskald
        /// translations" lists all of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(string language, string key, string text)
        {
            // NoInlining keeps this method a real frame, so GetCallingAssembly names the mod that
            // called it. AddInternal returns the key without its "$", which ApplyOne needs to find
            // the word in the table.
            key = AddInternal(Owner(Assembly.GetCallingAssembly()), language, key, text);
            ApplyOne(language, key);
        }

        /// <summary>Words of one language, many at once, one load.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(string language, IDictionary<string, string> words)
        {
            // Every word is stored before one ApplyNow writes the whole chain, instead of one
            // ApplyOne per word. An empty key or language throws partway through, leaving the
            // earlier words stored but not yet applied.
            if (words == null) throw new ArgumentNullException("words");
            string owner = Owner(Assembly.GetCallingAssembly());
            foreach (KeyValuePair<string, string> word in words)
                AddInternal(owner, language, word.Key, word.Value);
            ApplyNow();
        }

        /// <summary>
        /// A language the game does not have: it gets its words on top of the
        /// base's, so a gap is the base's word; a later AddLanguage with the
        /// same name keeps the first. The display name is what the settings
        /// show for it.
        /// </summary>
        public static void AddLanguage(string language, string displayName, string baseLanguage = Fallback)
        {
            // The name is checked first, so an invalid name throws even when it was added before.
            if (!LanguageRules.IsValidName(language))
                throw new ArgumentException(
                    "A language name has letters, digits and _ only: '" + language + "'", "language");
            // Added compares names ignoring case, so "runic" after "Runic" is ignored as well, and
            // the first display name and base remain.
            if (Added.ContainsKey(language))
                return;
            // An empty display name falls back to the language name, and an empty or null base
            // falls back to English.
            Added[language] = new AddedLanguage
            {
                Name = language,
                Display = string.IsNullOrEmpty(displayName) ? language : displayName,
                Base = string.IsNullOrEmpty(baseLanguage) ? Fallback : baseLanguage,
            };
            // The language enters the game's list only during an Inject; ApplyNow runs one now
            // when the game has an instance.
            ApplyNow();
        }

        /// <summary>The languages the game has and the ones added to them.</summary>
        public static IList<string> Languages
        {
            get
            {
                // A copy, so callers cannot change the game's list; the list is empty when Live
                // returns null.
                var game = Live();
                return game != null ? new List<string>(game.GetLanguages()) : new List<string>();
            }
        }

        /// <summary>
        /// A mod's translation files: the "Translations" folder next to its dll
        /// and its embedded resources named *.Translations.*. A resource that is
        /// not a sheet names its language in its name. Returns the number of
        /// words read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int LoadModFiles(Assembly mod = null)
        {
            // With no assembly given, the caller of LoadModFiles is taken as the mod.
            mod = mod ?? Assembly.GetCallingAssembly();
            string owner = Owner(mod);
            int n = LoadFolder(owner, Path.Combine(Path.GetDirectoryName(mod.Location), "Translations"));
            string[] resources = mod.GetManifestResourceNames();
            // Ordinal sorting makes the load order, and so which word is stored last for a key,
            // the same on every run; folder files are read before any resource.
            Array.Sort(resources, StringComparer.Ordinal);
            foreach (string res in resources)
            {
                var format = TranslationFormats.Of(res);
                // Only resources whose names hold ".Translations." (in any case) and whose format
                // TranslationFormats.Of knows are read, e.g. "MyMod.Translations.German.json".
                if (format == TranslationFormats.Format.None || res.IndexOf(".Translations.", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                string language = null;
                // Sheets carry language columns, so language stays null and each entry brings its
                // own.
                if (!TranslationFormats.IsSheet(format))
                {
                    language = TranslationNames.LanguageFromResource(res);
                    if (language == null)
                    {
                        Log.Warn("Translation resource '" + res + "' has no language in its name (expected *.Translations." +
                            "<Language>.json); skipped.");
                        continue;
                    }
                }
                // The reader runs inside Load's try, so a resource that cannot be opened or read
                // is logged as that file's error and counts zero words.
                n += Load(owner, language, format, res,
                    () =>
                    {
                        using (Stream stream = mod.GetManifestResourceStream(res))
                        using (var reader = new StreamReader(stream))
                            return reader.ReadToEnd();
                    });
            }
            // One ApplyNow after all files, even when none had words.
            ApplyNow();
            return n;
        }

        /// <summary>
        /// Takes out a mod's own words in every language and reloads the
        /// selected language. Returns the number of words taken out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Remove(Assembly mod = null)
        {
            // The owner is the assembly's simple name, the same one Add and LoadModFiles stored
            // the words under.
            return TakeOut(Owner(mod ?? Assembly.GetCallingAssembly()));
        }

        /// <summary>Who owns the word in the language; null when there is none.</summary>
        public static string GetOwner(string language, string key)
        {
            string text, replaced;
            // The last out value is looked up as an owner name: a known mod assembly gives its
            // ContentRegistry guid, and any other name, such as "players", is returned as it is.
            if (!Table.TryGet(language, Bare(key), out text, out replaced)) return null;
            Assembly assembly;
            return Owners.TryGetValue(replaced, out assembly)
                ? ContentRegistry.OwnerGuid(assembly) : replaced;
        }

        /// <summary>
        /// What the translation files have not used: languages or keys nothing
        /// knows, and replaced mod words.
        /// </summary>
        public static IList<string> Problems
        {
            // A copy, so the caller gets a snapshot and cannot clear the list.
            get { return new List<string>(ProblemList); }
        }

        /// <summary>
        /// The game's own Localize; falls back to the text as it was given.
        /// </summary>
        public static string Localize(string text)
        {
            // Before the game makes its instance the text comes back unchanged, with any "$"
            // tokens left in.
            return global::Localization.instance == null ? text : global::Localization.instance.Localize(text);
        }

        #endregion

        private static void LoadPlayersFiles()
        {
            // The owner "players" keeps these words apart from any mod's, so Command can take them
            // out and read them again.
            int n = LoadFolder("players", PlayersFolder);
            if (n > 0)
                Log.Info("Translations: " + n + " corrected words from " + PlayersFolder + ".");
        }

        /// <summary>
        /// Every translation file anywhere under a folder, in name order. A file
        /// in a subfolder takes its language from the subfolder's name
        /// (Finnish/x.json), another from its own name; sheets name their
        /// languages themselves.
        /// </summary>
        private static int LoadFolder(string owner, string root)
        {
            int n = 0;
            try
            {
                // A missing folder is no error and counts zero words.
                if (!Directory.Exists(root)) return 0;
                string[] all = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                // Ordinal order over full paths, so files in a subfolder sort together under the
                // folder's name.
                Array.Sort(all, StringComparer.Ordinal);
                foreach (string path in all)
                {
                    var format = TranslationFormats.Of(path);
                    if (format == TranslationFormats.Format.None)
                        continue;
                    // The path below the root, split on either separator: "Finnish/x.json" gives
                    // two parts and the language Finnish, while "German.yaml" gives one part and
                    // the language German. Deeper files still take the first folder's name.
                    var parts = path.Substring(root.Length).TrimStart('\\', '/').Split('\\', '/');
                    string language = TranslationFormats.IsSheet(format) ? null :
                        parts.Length > 1 ? parts[0] : Path.GetFileNameWithoutExtension(path);
                    // read is a lambda, so Load's try also covers a file that cannot be opened.
                    n += Load(owner, language, format, path, () => File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                // An exception here ends the walk; files loaded before it keep their words and the
                // count so far is returned.
                Log.Error("Translation folder '" + root + "' could not be read: " + e.Message);
            }
            return n;
        }

        private static int Load(string owner, string language, TranslationFormats.Format format,
            string source, Func<string> read)
        {
            TranslationFile file;
            try
            {
                // Reading and parsing share one try: any failure logs the source and returns zero,
                // so nothing from that file is stored.
                string text = read();
                switch (format)
                {
                    case TranslationFormats.Format.Yaml:
                        file = TranslationFormats.ReadYaml(text);
                        break;
                    case TranslationFormats.Format.Json:
                        file = ReadJson(text);
                        break;
                    default:
                        // Any other format is a sheet: Tsv splits on tabs, anything else on
                        // commas.
                        file = TranslationFormats.ReadSheet(text, format == TranslationFormats.Format.Tsv ? '\t' : ',');
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error("Translation file '" + source + "' could not be read: " + e.Message);
                return 0;
            }
            int n = 0;
            // First pass: each language's "language_base" entry is collected, keyed ignoring case,
            // so the base is known before that language's name entry is met, whatever their order
            // in the file.
            var owns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (TranslationEntry entry in file.Words)
                if (entry.Key == BaseLanguageKey)
                    owns[entry.Language ?? language] = entry.Text;
            foreach (TranslationEntry entry in file.Words)
            {
                // A sheet entry names its language; otherwise the language from the file's folder,
                // file name or resource name is used.
                string lang = entry.Language ?? language;
                if (entry.Key == BaseLanguageKey || string.IsNullOrEmpty(entry.Key) || string.IsNullOrEmpty(lang))
                    continue;
                // An entry "language_<lang>" with a valid name makes lang a new language, with the
                // entry's text as its display name. E.g. Runic.yaml with "language_runic: Runic"
                // and "language_base: German" adds Runic on German. AddLanguage keeps an earlier
                // definition, and its ApplyNow runs inside this loop.
                if (string.Equals(entry.Key, "language_" + lang, StringComparison.OrdinalIgnoreCase) &&
                    LanguageRules.IsValidName(lang))
                {
                    string baseFor;
                    AddLanguage(lang, entry.Text, owns.TryGetValue(lang, out baseFor) ? baseFor : Fallback);
                }
                // The name entry is stored as a word too, so it reaches the live dictionary like
                // any other text.
                AddInternal(owner, lang, entry.Key, entry.Text);
                n += 1;
            }
            // Every problem goes into the list, but only the first five are logged one by one; the
            // sixth produces a single line with the total, and the rest are not logged.
            for (int i = 0; i < file.Problems.Count; i++)
            {
                Problem(source + ", " + file.Problems[i]);
                if (i < 5)
                    Log.Warn("Translation file '" + source + "', " + file.Problems[i] +
                        ". The rest of the file is used.");
                else if (i == 5)
                    Log.Warn("Translation file '" + source + "' has " + file.Problems.Count +
                        " such lines; console command \"runeskald translations\" lists them.");
            }
            return n;
        }

        /// <summary>
        /// Reads one JSON object of key: text. A value that is an object or an
        /// array is a problem and skipped; broken JSON ends the read.
        /// </summary>
        private static TranslationFile ReadJson(string text)
        {
            var file = new TranslationFile();
            var json = new JsonTextReader(new StringReader(text));
            // Set before reading, so date-like values come back as the text that was written
            // rather than as a parsed date.
            json.DateParseHandling = DateParseHandling.None;   // dates stay text
            using (json)
            {
                try
                {
                    // Empty input gives an empty file with no problem.
                    if (!json.Read()) return file;
                    if (json.TokenType != JsonToken.StartObject)
                    {
                        file.Problem(json.LineNumber, "expected { \"key\": \"text\", ... }");
                        return file;
                    }
                    // Reads up to the end of the top-level object; tokens other than property
                    // names, such as comments, are passed over.
                    while (json.Read() && json.TokenType != JsonToken.EndObject)
                    {
                        if (json.TokenType != JsonToken.PropertyName)
                            continue;
                        string name = (string)json.Value;
                        int line = json.LineNumber;
                        // A name with no value at the end of the input ends the read quietly.
                        if (!json.Read()) break;
                        if (json.TokenType == JsonToken.StartObject || json.TokenType == JsonToken.StartArray)
                        {
                            file.Problem(line, "'" + name + "' is not a text");
                            // Skip moves past the whole nested object or array, so its inner names
                            // are not taken as keys.
                            json.Skip();
                        }
                        else
                            file.Add(null, name, Convert.ToString(json.Value, CultureInfo.InvariantCulture), line);
                    }
                }
                catch (JsonReaderException e)
                {
                    // Words read before the broken spot stay in the file; the problem carries the
                    // reader's line.
                    file.Problem(e.LineNumber, "the JSON is broken here and nothing after it can be read (" + e.Message + ")");
                }
            }
            return file;
        }

        private static string Owner(Assembly a)
        {
            string name = a.GetName().Name;
            // Each call records the assembly under its simple name, so a later assembly with the
            // same name replaces the entry.
            Owners[name] = a;
            return name;
        }

        private static string Bare(string key)
        {
            // Only one leading "$" is taken off: "$$x" becomes "$x", and null and empty keys come
            // back unchanged.
            return key != null && key.Length > 0 && key[0] == '$' ? key.Substring(1) : key;
        }

        private static string AddInternal(string owner, string language, string key, string text)
        {
            // Throws for a null or empty language or key, before the "$" is taken off.
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key))
                throw new ArgumentException("language and key are required");
            key = Bare(key);
            // Set's result is used as the name of the owner whose word this one replaced, or null
            // when there was none.
            string lost = Table.Set(owner, language, key, text);
            string runeskald = typeof(Translations).Assembly.GetName().Name;
            // A replacement is not reported when Runeskald itself owned the old word or stores the
            // new one. Other replacements go into the list each time, but the log warns only once
            // per pair of owners.
            if (lost != null && lost != runeskald && owner != runeskald)
            {
                Problem(owner + " replaces " + lost + "'s text of '" + key + "' (" + language + ")");
                Log.WarnOnce("tr-" + owner + "|" + lost, "Translations: " + owner + " replaces " + lost + "'s text of '" + key +
                    "' (" + language + "). The last mod wins; console command \"runeskald translations\" lists all such " +
                    "words.");
            }
            return key;
        }

        private static void Problem(string line)
        {
            // Contains keeps each line once; it is a linear scan over at most 500 lines.
            if (ProblemList.Count < MaxProblems && !ProblemList.Contains(line))
                ProblemList.Add(line);
        }

        /// <summary>
        /// Takes an owner's words out of the table and the live dictionary,
        /// then sets the selected language up again so the remaining words
        /// are written anew.
        /// </summary>
        private static int TakeOut(string owner)
        {
            // RemoveOwner gives the removed keys; their count is returned even without a game
            // instance, and then only the table changes.
            List<string> removed = Table.RemoveOwner(owner);
            var game = Live();
            if (game == null || removed.Count == 0) return removed.Count;
            try
            {
                var dict = _translationsField.GetValue(game) as Dictionary<string, string>;
                if (dict != null)
                    foreach (string key in removed) { dict.Remove(key); Written.Remove(key); }
                // The game reloads the selected language; its own texts fill the removed keys
                // again, and the postfix writes the remaining words on top.
                game.SetupLanguage(game.GetSelectedLanguage());
            }
            catch (Exception e) { Log.Error("Taking translations out failed: " + e); }
            return removed.Count;
        }

        private static global::Localization Live()
        {
            // Null until the Localization patch is active and the field was found; the game's
            // static instance is read on each call.
            return Patches.IsActive("Localization") && _instanceField != null
                ? _instanceField.GetValue(null) as global::Localization : null;
        }

        private static void SetupLanguagePostfix(global::Localization __instance, string language)
        {
            // The game has just refilled the dictionary from its own files, so an added language's
            // base texts must be loaded again.
            _baseLoadedFor = null;
            Inject(__instance, language);
        }

        private static void ApplyNow()
        {
            var loc = Live();
            if (loc != null)
                Inject(loc, loc.GetSelectedLanguage());
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static AddedLanguage AddedOnly(string language)
        {
            AddedLanguage added;
            // Only an added language that reached the game's list counts; one skipped because the
            // game already had that name returns null and gets no base in its chain.
            return language != null && Added.TryGetValue(language, out added) && InMenu.Contains(added.Name)
                ? added : null;
        }

        private sealed class AddedLanguage
        {
            /// <summary>
            /// Name as given, Display for the settings, Base for the language whose words fill
            /// gaps.
            /// </summary>
            public string Name, Display, Base;
        }

        /// <summary>
        /// The language, then its base, then English; own counts the leading
        /// entries whose words always replace the dictionary's.
        /// </summary>
        private static List<string> Chain(string language, out int own)
        {
            // E.g. an added Runic on German gives [Runic, German, English] with own 2; Runic on
            // English gives [Runic, English] with own 2, since English is then its own base; the
            // game's German gives [German, English] with own 1; English gives [English] with own
            // 1.
            var chain = new List<string> { language };
            AddedLanguage added = AddedOnly(language);
            // The base is left out when it is the language itself or English, since English is
            // appended next unless the language is English.
            if (added != null && !Same(added.Base, language) && !Same(added.Base, Fallback))
                chain.Add(added.Base);
            own = chain.Count;
            if (!Same(language, Fallback))
            {
                chain.Add(Fallback);
                if (added != null && Same(added.Base, Fallback)) own += 1;
            }
            return chain;
        }

        /// <summary>
        /// One new word into the live language and the cache, but only when
        /// the first language of the chain that has the key is the word's
        /// own language.
        /// </summary>
        private static void ApplyOne(string language, string key)
        {
            var loc = Live();
            if (loc == null) return;
            try
            {
                var table = _translationsField.GetValue(loc) as Dictionary<string, string>;
                if (table == null) return;
                int own;
                // The chain belongs to the selected language, not to the word's, so a word for a
                // language outside the chain changes nothing live.
                List<string> chain = Chain(loc.GetSelectedLanguage(), out own);
                bool done = false;
                // The first language in the chain that has the key decides. E.g. with German
                // selected, a new English word whose key German also has makes the loop stop at
                // German, and nothing is written.
                for (int i = 0; i < chain.Count; i++)
                {
                    string text, replaced;
                    if (Table.TryGet(chain[i], key, out text, out replaced))
                    {
                        if (!Same(chain[i], language)) break;   // a fallback's word: the language's own stands
                        // Positions from own onward are fallbacks: Write then fills only a gap or
                        // a text it wrote there before, never a text the game loaded.
                        done = Write(table, key, text, i >= own);
                        break;
                    }
                }
                // Nothing is evicted and no event is raised when nothing was written.
                if (!done) return;
                Evict(loc);
            }
            catch (Exception e) { Log.Error("Adding a translation failed: " + e); return; }
            // Raised after the try, and only when a word was written.
            SafeEvents.Invoke(LanguageApplied, "Translations.LanguageApplied");
        }

        /// <summary>
        /// Writes a word. With onlyGap, a word already in the dictionary is
        /// replaced only when it is the one we wrote ourselves. Records that
        /// we wrote.
        /// </summary>
        private static bool Write(Dictionary<string, string> table, string key, string text, bool onlyGap)
        {
            string current;
            // E.g. the game loaded "Sword" for a key and the English fallback brings "Blade":
            // Written lacks the key, so Write returns false and "Sword" stays. If Written holds
            // the text the dictionary still shows, the new text replaces it.
            if (onlyGap && table.TryGetValue(key, out current))
            {
                string ours;
                if (!Written.TryGetValue(key, out ours) || ours != current)
                    return false;
            }
            // Written must hold the text just written, since the next onlyGap check compares it
            // with the dictionary.
            table[key] = text;
            Written[key] = text;
            return true;
        }

        /// <summary>
        /// Adds the added languages to the game's list and merges the words of
        /// the language's chain into the live dictionary, then lets the cache
        /// be filled again.
        /// </summary>
        private static void Inject(global::Localization loc, string language)
        {
            try
            {
                var table = _translationsField.GetValue(loc) as Dictionary<string, string>;
                if (table == null) return;
                // Names are added to the list GetLanguages returns; AddedOnly and Chain treat an
                // added language as usable only once InMenu holds it.
                List<string> menu = loc.GetLanguages();
                foreach (AddedLanguage added in Added.Values)
                {
                    if (!InMenu.Contains(added.Name))
                    {
                        // A name the game already has, in any case, is not added, so it stays a
                        // plain game language with no base in its chain.
                        if (menu.Exists(l => Same(l, added.Name)))
                            continue;   // the list already has a language of that name
                        menu.Add(added.Name);
                        InMenu.Add(added.Name);
                        Log.Info("Translations: language " + added.Name + " (" + added.Display +
                            ") added to the settings; gaps are filled from " + added.Base + ".");
                    }
                    else if (!menu.Contains(added.Name))
                        menu.Add(added.Name);
                    // Every pass writes each added language's display name under its lowercased
                    // key, e.g. "language_runic".
                    table["language_" + added.Name.ToLower()] = added.Display;
                }
                AddedLanguage mine = AddedOnly(language);
                // _baseLoadedFor keeps the game's files from being read again on every ApplyNow;
                // the postfix clears it whenever the game sets a language up.
                if (mine != null && _baseLoadedFor != mine.Name)
                {
                    LoadGameTexts(loc, mine, menu);
                    _baseLoadedFor = mine.Name;
                }
                int own;
                List<string> chain = Chain(language, out own);
                // Back to front: English first, then the base, then the language, so the nearest
                // language's word is written last. Fallback positions (i >= own) only fill gaps or
                // their own earlier words, while the leading own positions always overwrite.
                for (int i = chain.Count - 1; i >= 0; i--)
                    foreach (KeyValuePair<string, string> w in Table.Words(chain[i]))
                        Write(table, w.Key, w.Value, i >= own);
                Evict(loc);
            }
            catch (Exception e) { Log.Error("Adding translations failed: " + e); return; }
            SafeEvents.Invoke(LanguageApplied, "Translations.LanguageApplied");
        }

        /// <summary>
        /// The game's own texts for an added language: from each of the game's
        /// files the base language's column (English when the file or the game
        /// lacks it), then the added language's own column where a file has one.
        /// </summary>
        private static void LoadGameTexts(global::Localization loc, AddedLanguage added, List<string> menu)
        {
            // Read as a static field; without settings no game texts are loaded.
            var settings = _settingsField.GetValue(null) as LocalizationSettings;
            if (settings == null) return;
            // The base must be one of the game's languages, not another added one. The match
            // ignores case, but the game's spelling is kept for the column lookup below.
            string baseLanguage = menu.Find(l => Same(l, added.Base) && !InMenu.Contains(l));
            if (baseLanguage == null)
            {
                Log.WarnOnce("tr-base-" + added.Name, "Translations: the base language '" + added.Base + "' of " + added.Name +
                    " is not one of the game's; English is used.");
                baseLanguage = Fallback;
            }
            foreach (TextAsset ta in settings.Localizations)
            {
                if (ta == null) continue;
                List<string> header = TranslationFormats.Header(ta.text);
                // header.Contains matches exactly, so the game's spelling found above is what is
                // looked up; a file without that column gives its English column.
                loc.LoadCSV(ta, header.Contains(baseLanguage) ? baseLanguage : Fallback);
                if (header.Contains(added.Name))
                    loc.LoadCSV(ta, added.Name);
            }
        }

        private static void Evict(global::Localization loc)
        {
            // Invoked on this instance's cache value; _evictAll is only set when _cacheField was
            // found.
            if (_evictAll != null)
                _evictAll.Invoke(_cacheField.GetValue(loc), null);
        }

        internal static void Tick()
        {
            // The check runs once, on the first call after the game has an instance; after that,
            // languages are checked again only when Command reloads.
            if (_languagesChecked) return;
            var loc = Live();
            if (loc == null) return;
            _languagesChecked = true;
            CheckLanguages(loc);
        }

        /// <summary>
        /// Reports each language that has words but is not in the game's list,
        /// with the nearest name the game has.
        /// </summary>
        private static void CheckLanguages(global::Localization loc)
        {
            List<string> menu = loc.GetLanguages();
            // The loop walks a copy of the table's languages.
            foreach (string language in new List<string>(Table.Languages))
            {
                // Added languages that reached the list pass here too, since they are in the menu.
                if (menu.Exists(l => Same(l, language)))
                    continue;
                // A null from Nearest means no name is suggested.
                string near = LanguageRules.Nearest(language, menu);
                string line = "there is no language '" + language + "' in the game" +
                    (near != null ? "; did you mean '" + near + "'?" : ".") +
                    " Its words are not used. A new language needs the word \"language_" +
                    language.ToLowerInvariant() + "\" in its file, or Translations.AddLanguage.";
                // A line already in the list was reported before, so a reload does not log it
                // twice.
                if (ProblemList.Contains(line)) continue;
                Problem(line);
                Log.Warn("Translations: " + line);
            }
        }

        internal static void Command(bool reload, Action<string> reply)
        {
            if (reload)
            {
                // Only problems whose text starts with the players' folder path are cleared, which
                // are the ones Load recorded for players' files; language-check problems stay.
                ProblemList.RemoveAll(p => p.StartsWith(PlayersFolder, StringComparison.OrdinalIgnoreCase));
                // Taking the words out first makes the game reload the language, so removed
                // corrections fall back before the new files are read.
                TakeOut("players");
                int n = LoadFolder("players", PlayersFolder);
                // LoadFolder stores but does not apply, so ApplyNow writes the new words.
                ApplyNow();
                var loc = Live();
                if (loc != null)
                    CheckLanguages(loc);
                reply("Read " + n + " corrected words again. Texts already on the screen change when they are shown the next time.");
            }
            reply("Your own corrections go into " + PlayersFolder + " (<Language>.json, .yaml, or a .csv or .tsv sheet).");
            // Counts come from the table per owner, players included.
            foreach (KeyValuePair<string, int> owner in Table.CountByOwner())
                reply("  " + owner.Key + ": " + owner.Value + " words in use");
            foreach (AddedLanguage added in Added.Values)
                if (InMenu.Contains(added.Name))
                    reply("  added language " + added.Name + " (" + added.Display + "), base " + added.Base);
            reply(ProblemList.Count == 0 ? "No problems." : "Problems: " + ProblemList.Count);
            foreach (string p in ProblemList)
                reply("  " + p);
        }

        /// <summary>
        /// Every word by owner, language and key; the one store the live dictionary is filled from.
        /// </summary>
        private static readonly TranslationTable Table = new TranslationTable();
        /// <summary>
        /// Maps a simple assembly name to its assembly; filled by Owner and read by GetOwner.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Owners =
            new Dictionary<string, Assembly>(StringComparer.Ordinal);
        /// <summary>
        /// Added languages by name, ignoring case; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, AddedLanguage> Added =
            new Dictionary<string, AddedLanguage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names actually put into the game's list, compared ordinally, unlike Added.
        /// </summary>
        private static readonly HashSet<string> InMenu = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>What we put into the dictionary ourselves, to tell the base's gaps apart.</summary>
        private static readonly Dictionary<string, string> Written = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<string> ProblemList = new List<string>();
        private static FieldInfo _instanceField, _translationsField, _settingsField, _cacheField;
        private static MethodInfo _evictAll;
        /// <summary>
        /// Name of the added language whose game texts are in the dictionary now; null after each
        /// SetupLanguage.
        /// </summary>
        private static string _baseLoadedFor;
        /// <summary>
        /// Set once Tick has run the language check.
        /// </summary>
        private static bool _languagesChecked;
    }
}
