/*
 * Holds the newest lines in a fixed array used as a ring: Add writes at _next and wraps, _count
 * stops at the capacity, and ToList reads from the oldest slot. Every member except Capacity takes
 * the same lock.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure {

/// <summary>
/// The last lines before a report, with no file behind them
///
///   A ring of fixed size: the newest line pushes out the oldest. Safe to use from several threads.
/// </summary>
internal sealed class RecentLines
{
    private readonly string[] _ring;
    private int _next;
    private int _count;
    private readonly object _lock = new object();

    public RecentLines(int capacity) { _ring = new string[Math.Max(1, capacity)]; }

    public int Capacity { get { return _ring.Length; } }
    public int Count { get { lock (_lock) return _count; } }

    public void Add(string line)
    {
        lock (_lock)
        {
            _ring[_next] = line ?? "";
            _next = (_next + 1) % _ring.Length;
            if (_count < _ring.Length) _count++;
        }
    }

    /// <summary>Oldest first, copied: what was kept, not what happens next.</summary>
    public List<string> ToList()
    {
        lock (_lock)
        {
            List<string> all = new List<string>(_count);
            // Capacity 3 after five adds: _next is 2 and _count is 3, so start is (2 - 3 + 3) % 3
            // = 2. That gives slots 2, 0 and 1, the third to fifth lines.
            int start = (_next - _count + _ring.Length) % _ring.Length;
            for (int i = 0; i < _count; i++)
                all.Add(_ring[(start + i) % _ring.Length]);
            return all;
        }
    }

    public void Clear()
    {
        lock (_lock) { _next = 0; _count = 0; Array.Clear(_ring, 0, _ring.Length); }
    }
}
}
