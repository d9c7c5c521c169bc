/*
 * Holds one setting's local value and, while a server has sent one, the server's value, and
 * answers reads with the server's value while it is present. ApplyServer and RestoreLocal switch
 * between the two, and Changed fires only when the value returned by reads actually differs.
 * Serialize writes the server's value while one is applied, and TryParse turns text back into a
 * typed value without throwing.
 */
using System;
using BepInEx.Configuration;
using Runeskald.Core;

namespace Runeskald.Sync
{
    /// <summary>
    /// One configuration value shared with the server. The value in force may be the server's
    /// rather than the local one. There is no public constructor.
    /// </summary>
    public sealed class SyncedValue<T> : SyncedValueBase
    {
        /// <summary>
        /// The client's own value; it is never overwritten by ApplyServer, so RestoreLocal can
        /// return to it.
        /// </summary>
        private T _local;
        private T _server;
        /// <summary>
        /// Tells whether _server holds a real value; _server alone cannot, since default(T) may be
        /// a legitimate server value.
        /// </summary>
        private bool _hasServer;

        /// <summary>Raised when the value in force changes, with the new value.</summary>
        public event Action<T> Changed;

        internal SyncedValue(ModConfig owner, string name, T defaultValue)
            : base(owner, name)
        {
            // The default starts as the local value; there is no server value until ApplyServer
            // runs.
            _local = defaultValue;
        }

        public override Type ValueType { get { return typeof(T); } }

        /// <summary>True while the value in force is the server's.</summary>
        public bool UsingServerValue { get { return _hasServer; }
    }

        /// <summary>The value in force: the server's while there is one, the client's otherwise.</summary>
        public T Value
        {
            get { return _hasServer ? _server : _local;
    }
            set
            {
                if (_hasServer)
                {
                    // The server's value must not be clobbered from the client. The write is
                    // refused rather than stored, so it does not look as if it were set.
                    Log.WarnOnce("svset:" + Owner.Id + ":" + Name, Owner.Id + ": synced value '" +
                                 Name + "' is set by the server; a client cannot change it.");
                    return;
                }
                // Writing the same value again does nothing, so neither the owner nor Changed's
                // listeners hear about it.
                if (Equals(_local, value)) return;
                _local = value;
                Owner.ValueChanged();
                SafeEvents.Invoke(Changed, value, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
            }
        }

        // ------------------------------------------------------------------ internal hooks

        internal override string Serialize()
        {
            // Uses Value, so while a server value is applied this returns the server's text, not
            // the local one.
            return TomlTypeConverter.ConvertToString(Value, typeof(T));
    }

        internal override bool TryParse(string text, out object value)
        {
            // Any conversion failure becomes false with a null value, so bad text from the other
            // side never throws out of here.
            try
            {
                value = TomlTypeConverter.ConvertToValue(text, typeof(T));
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        internal override void ApplyServer(object value)
        {
            var v = (T)value;
            // Compares with whatever reads returned before this call: the old server value if
            // there was one, otherwise the local value. Example: local 5, no server value, server
            // sends 5, and no event fires.
            var changed = _hasServer ? !Equals(_server, v) : !Equals(_local, v);
            _server = v;
            _hasServer = true;
            if (changed) SafeEvents.Invoke(Changed, v, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
    }

        /// <summary>
        /// Drops the server's value; Changed fires only if the local value differs from the server
        /// value it replaces.
        /// </summary>
        internal override void RestoreLocal()
        {
            // Nothing to undo when no server value is applied, so no event fires.
            if (!_hasServer) return;
            var changed = !Equals(_server, _local);
            _hasServer = false;
            _server = default(T);
            if (changed) SafeEvents.Invoke(Changed, _local, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
    }
    }
}
