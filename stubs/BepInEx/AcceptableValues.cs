/*
 * Stand-in for BepInEx's acceptable-value rules: not the real loader, only what Runeskald uses. A
 * rule says whether a value is allowed (IsValid), bends a value into the allowed set (Clamp) and
 * describes itself for the config file's comments.
 */
using System;
using System.Linq;

namespace BepInEx.Configuration {
    /// <summary>The values a setting may take.</summary>
    public abstract class AcceptableValueBase {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; private set; }

        /// <summary>The nearest allowed value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>A "# Acceptable ..." comment line for the config file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values between MinValue and MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) {
            return value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString() {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    /// <summary>One of a fixed list of values; a value outside it is clamped to the first.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
        public virtual T[] AcceptableValues { get; private set; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value) {
            return value is T && AcceptableValues.Any(v => v.Equals((T)value));
        }

        public override string ToDescriptionString() {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))).ToArray());
        }
    }
}
