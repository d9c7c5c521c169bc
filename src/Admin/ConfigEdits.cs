/*
 * Admin edits of one config value: the answers the server gives (ConfigEditResult), the tracker
 * that pairs each answer with the request that asked for it and times requests out, the codec of
 * the answer message, and the views of the synced configs that the report and the config screens
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Runeskald.Pure;

namespace Runeskald.Admin
{
    /// <summary>The server's answer to one edit, or the local reason none came.</summary>
    public enum ConfigEditResult { Ok, Unchanged, UnknownEntry, ServerOnly, BadValue, OutOfRange, NotAdmin, NotConnected, TimedOut, Ended }

    /// <summary>One answer as ConfigSync.EditAnswered hands it on.</summary>
    public sealed class ConfigEditAnswer
    {
        public string ConfigId;
        public string Section;
        public string Key;
        public ConfigEditResult Result;
        public string ValueInForce;
    }

    /// <summary>Edits waiting for the server's answer, by config, section and key.</summary>
    internal sealed class EditTracker
    {
        private sealed class Pending
        {
            public double Deadline;
            public Action<ConfigEditResult, string> Handler;
        }

        private readonly Dictionary<string, List<Pending>> _pending = new Dictionary<string, List<Pending>>(StringComparer.Ordinal);

        /// <summary>Told of a handler that threw, instead of the exception leaving.</summary>
        public Action<Exception> CallbackError;

        public static string Key(string configId, string section, string key) { return configId + "\n" + section + "\n" + key; }

        public void Add(string key, double now, float timeoutSeconds, Action<ConfigEditResult, string> handler)
        {
            if (!_pending.TryGetValue(key, out var list)) _pending[key] = list = new List<Pending>();
            list.Add(new Pending { Deadline = now + timeoutSeconds, Handler = handler });
        }

        /// <summary>
        /// Answers the oldest request of the key: 0 when none waited, 1 when one without a handler
        /// took the answer, 2 when a handler was called with it.
        /// </summary>
        public int Answer(string key, ConfigEditResult result, string inForce)
        {
            if (!_pending.TryGetValue(key, out var list) || list.Count == 0) return 0;
            var p = list[0];
            list.RemoveAt(0);
            if (list.Count == 0) _pending.Remove(key);
            if (p.Handler == null) return 1;
            Call(p.Handler, result, inForce);
            return 2;
        }

        /// <summary>Requests past their deadline are answered TimedOut.</summary>
        public void Tick(double now)
        {
            foreach (var key in new List<string>(_pending.Keys))
            {
                var list = _pending[key];
                var due = list.FindAll(p => p.Deadline <= now);
                if (due.Count == 0) continue;
                list.RemoveAll(p => p.Deadline <= now);
                if (list.Count == 0) _pending.Remove(key);
                foreach (var p in due) if (p.Handler != null) Call(p.Handler, ConfigEditResult.TimedOut, null);
            }
        }

        /// <summary>Every waiting request gets this result at once.</summary>
        public void Reset(ConfigEditResult result)
        {
            var all = new List<List<Pending>>(_pending.Values);
            _pending.Clear();
            foreach (var list in all)
                foreach (var p in list) if (p.Handler != null) Call(p.Handler, result, null);
        }

        private void Call(Action<ConfigEditResult, string> handler, ConfigEditResult result, string inForce)
        {
            try { handler(result, inForce); }
            catch (Exception e) { if (CallbackError != null) CallbackError(e); }
        }
    }

    /// <summary>Whether the server answers an edit: its own game always, a client that runs Runeskald.</summary>
    internal static class EditResultRules
    {
        public static bool ShouldSend(bool isLocal, SemVer? clientRuneskald) { return isLocal || clientRuneskald.HasValue; }
    }

    /// <summary>Whether the client of this Runeskald version takes the config before the join answer.</summary>
    internal static class JoinOrder
    {
        public static bool ConfigFirst(SemVer? clientRuneskald)
        {
            return clientRuneskald.HasValue && clientRuneskald.Value >= SemVer.Parse(RuneskaldPlugin.Version);
        }
    }

    /// <summary>What this game may ask of the server's configs now.</summary>
    internal struct AdminFeatures
    {
        public bool Edit;
        public ConfigEditResult EditRefusal;
    }

    internal static class AdminQueries
    {
        public static AdminFeatures CurrentFeatures()
        {
            if (!Session.IsActive) return new AdminFeatures { EditRefusal = ConfigEditResult.NotConnected };
            if (!Session.LocalIsAdmin) return new AdminFeatures { EditRefusal = ConfigEditResult.NotAdmin };
            return new AdminFeatures { Edit = true, EditRefusal = ConfigEditResult.Ok };
        }
    }

    /// <summary>The answer message: config id, section, key, result byte, value in force.</summary>
    internal static class AdminCodec
    {
        public static byte[] WriteEditResult(string configId, string section, string key, ConfigEditResult result, string inForce)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                HelloCodec.WriteString(w, configId ?? "");
                HelloCodec.WriteString(w, section ?? "");
                HelloCodec.WriteString(w, key ?? "");
                w.Write((byte)result);
                var bytes = Encoding.UTF8.GetBytes(inForce ?? "");
                w.Write(bytes.Length);
                w.Write(bytes);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryReadEditResult(byte[] data, out string configId, out string section, out string key,
                                             out ConfigEditResult result, out string inForce, out string error)
        {
            configId = section = key = inForce = null;
            result = ConfigEditResult.Ok;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data ?? new byte[0]), Encoding.UTF8))
                {
                    configId = HelloCodec.ReadString(r);
                    section = HelloCodec.ReadString(r);
                    key = HelloCodec.ReadString(r);
                    byte b = r.ReadByte();
                    if (b > (byte)ConfigEditResult.Ended) { error = "unknown result " + b; return false; }
                    result = (ConfigEditResult)b;
                    int n = r.ReadInt32();
                    if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) { error = "bad value length " + n; return false; }
                    inForce = Encoding.UTF8.GetString(r.ReadBytes(n));
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "bytes left over"; return false; }
                    return true;
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is FormatException || e is InvalidDataException)
            {
                error = "truncated or broken: " + e.Message;
                return false;
            }
        }
    }

    /// <summary>Every synced config, in registration order.</summary>
    internal sealed class ConfigView
    {
        public readonly List<ModConfigView> Mods = new List<ModConfigView>();
    }

    internal sealed class ModConfigView
    {
        public string Id;
        public readonly List<ConfigEntryView> Entries = new List<ConfigEntryView>();
    }

    /// <summary>One entry: its place, its kind (the value's type), the player's and the server's text.</summary>
    internal sealed class ConfigEntryView
    {
        public string Section;
        public string Key;
        public Type Kind;
        public string LocalValue;
        public string Value;
        public bool HasServerValue;
        public bool SyncedValue;
        public bool ServerOnly;
    }
}
