/*
 * Queues actions until MarkReady is called, then returns them in order, after which TryQueue
 * refuses new work so callers run it directly. SessionEnded clears readiness and the queue, while
 * SessionStarted clears only readiness.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>
    /// Holds work that may not run before a connection's handshake has been accepted, and drops it
    /// when the session ends.
    /// </summary>
    public sealed class ReadyGate
    {
        private readonly List<Action> _pending = new List<Action>();
        private bool _ready;

        public bool IsReady { get { return _ready; }
    }
        public int PendingCount { get { return _pending.Count; }
    }

        /// <summary>Queues work until the handshake is accepted. <c>false</c> when it had already
        /// been accepted, so the caller runs it.</summary>
        public bool TryQueue(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            // After readiness nothing is queued; false tells the caller to run the action now.
            if (_ready) return false;
            _pending.Add(action);
            return true;
    }

        /// <summary>
        /// Marks the handshake accepted and hands back what was waiting, in the order it was asked
        /// for. <c>null</c> when it had already been called.
        /// </summary>
        public List<Action> MarkReady()
        {
            // A second call returns null, so waiting work is never handed back twice.
            if (_ready) return null;
            _ready = true;
            // A copy is returned and the list is cleared, so work queued later starts from empty.
            var result = new List<Action>(_pending);
            _pending.Clear();
            return result;
    }

        /// <summary>Back to not-ready, for when a new session starts.</summary>
        public void SessionStarted() { _ready = false;
    }

        /// <summary>
        /// Back to not-ready, and what was waiting is dropped.
        /// </summary>
        public void SessionEnded()
        {
            // Pending work is dropped here; SessionStarted only resets readiness and keeps
            // anything still queued.
            _ready = false;
            _pending.Clear();
    }
    }
}
