/*
 * Stand-in for BepInEx's TomlTypeConverter: not the real loader, only what Runeskald uses. It
 * turns a setting's value into the text stored in the .cfg file and back, for strings (escaped),
 * bool, the integer and floating point types (invariant culture), enums (flag enums as
 * "A, B") and KeyboardShortcut; other types can be added with AddConverter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration {
    /// <summary>A pair of functions converting one type to and from config text.</summary>
    public class TypeConverter {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>The registry of config text converters.</summary>
    public static class TomlTypeConverter {
        private static readonly Dictionary<Type, TypeConverter> _converters = new Dictionary<Type, TypeConverter> {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => ((bool)o).ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(byte)] = Number(typeof(byte)),
            [typeof(sbyte)] = Number(typeof(sbyte)),
            [typeof(short)] = Number(typeof(short)),
            [typeof(ushort)] = Number(typeof(ushort)),
            [typeof(int)] = Number(typeof(int)),
            [typeof(uint)] = Number(typeof(uint)),
            [typeof(long)] = Number(typeof(long)),
            [typeof(ulong)] = Number(typeof(ulong)),
            [typeof(float)] = Number(typeof(float)),
            [typeof(double)] = Number(typeof(double)),
            [typeof(decimal)] = Number(typeof(decimal)),
            [typeof(Enum)] = new TypeConverter {
                ConvertToString = (o, t) => o.ToString(),
                ConvertToObject = (s, t) => Enum.Parse(t, s, true)
            },
            [typeof(KeyboardShortcut)] = new TypeConverter {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s)
            },
        };

        private static TypeConverter Number(Type type) {
            return new TypeConverter {
                ConvertToString = (o, t) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
                ConvertToObject = (s, t) => Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>The converter for a type; enums share one. Null when there is none.</summary>
        public static TypeConverter GetConverter(Type valueType) {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return _converters[typeof(Enum)];
            TypeConverter converter;
            return _converters.TryGetValue(valueType, out converter) ? converter : null;
        }

        public static bool CanConvert(Type type) { return GetConverter(type) != null; }

        public static bool AddConverter(Type type, TypeConverter converter) {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            // When a converter for the type already exists, this stub returns false without
            // logging anything, while BepInEx also logs a warning naming that type.
            if (CanConvert(type)) return false;
            _converters.Add(type, converter);
            return true;
        }

        public static IEnumerable<Type> GetSupportedTypes() { return _converters.Keys; }

        public static string ConvertToString(object value, Type valueType) {
            var converter = GetConverter(valueType);
            if (converter == null) throw new InvalidOperationException("Cannot convert from type " + valueType);
            return converter.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType) {
            var converter = GetConverter(valueType);
            if (converter == null) throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return converter.ConvertToObject(value, valueType);
        }

        public static T ConvertToValue<T>(string value) { return (T)ConvertToValue(value, typeof(T)); }

        /// <summary>Backslash, quote, tab and line breaks become escapes, so a value stays on its line.</summary>
        private static string Escape(string text) {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            // This stub escapes only backslash, double quote, tab, line feed and carriage return;
            // BepInEx's string converter also escapes further characters, such as the single quote
            // and the null character.
            foreach (char c in text) {
                switch (c) {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text) {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n) {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
