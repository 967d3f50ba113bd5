/*
 * Keeps fit results in memory, keyed by a string built from the file, time window and fit
 * settings, and evicts the least recently used entries once an estimated byte total exceeds a
 * budget. A linked list keeps usage order with the most recent entry at the front, and a
 * dictionary maps each key to its list node for constant-time lookup and reordering. Every public
 * member takes one lock, so the list, the map and the byte count always change together.
 */
using System;
using System.Collections.Generic;

namespace VelbeTia.Services;

/// <summary>
/// LRU cache of fit results. Revisiting a result (the same file, window, binning and
/// fit settings) skips the fit; memory is bounded by a byte budget (estimated as
/// width×height×8 bytes per result).
/// </summary>
public sealed class FitCache
{
    private readonly long _budgetBytes;
    /// <summary>
    /// Running total of the estimates for every stored result; it is used only to decide when to
    /// evict.
    /// </summary>
    private long _bytes;
    private readonly object _gate = new();
    private readonly LinkedList<Entry> _lru = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _map = new();

    /// <summary>
    /// A budget below 1 is raised to 1, which keeps only the newest entry.
    /// </summary>
    public FitCache(long budgetBytes = 256L * 1024 * 1024) => _budgetBytes = Math.Max(1, budgetBytes);

    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>Key identifies the result: the file, the exact window
    /// (offset/duration), binning, components and iterations.</summary>
    public static string Key(string file, long offsetTicks, long durationTicks, int binning,
        int components, int iterations)
        => string.Join('|', file, offsetTicks, durationTicks, binning, components, iterations);

    /// <summary>
    /// Estimate only: 8 bytes per pixel, so a 512×512 result counts as 2,097,152 bytes.
    /// </summary>
    private static long Bytes(FitResult r) => (long)r.Width * r.Height * 8L;

    public bool TryGet(string key, out FitResult result)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // A hit moves the entry to the front so it is evicted last.
                _lru.Remove(node);
                _lru.AddFirst(node);
                result = node.Value.Data;
                return true;
            }
        }
        result = null!;
        return false;
    }

    public void Store(string key, FitResult data)
    {
        lock (_gate)
        {
            // Replacing under an existing key adjusts the byte total and refreshes the entry's
            // position, without running eviction.
            if (_map.TryGetValue(key, out var existing))
            {
                _bytes -= Bytes(existing.Value.Data);
                existing.Value.Data = data;
                _bytes += Bytes(data);
                _lru.Remove(existing);
                _lru.AddFirst(existing);
                return;
            }

            var node = new LinkedListNode<Entry>(new Entry { Key = key, Data = data });
            _lru.AddFirst(node);
            _map[key] = node;
            _bytes += Bytes(data);
            while (_bytes > _budgetBytes)
            {
                var tail = _lru.Last;
                // Eviction stops at the entry just added, so a single result larger than the
                // budget is still kept, alone.
                if (tail is null || tail == node) break;
                _bytes -= Bytes(tail.Value.Data);
                // The key is stored in the entry so that the dictionary slot can be removed when
                // the list tail is evicted.
                _map.Remove(tail.Value.Key);
                _lru.RemoveLast();
            }
        }
    }

    public void Clear()
    {
        lock (_gate) { _lru.Clear(); _map.Clear(); _bytes = 0; }
    }

    private sealed class Entry
    {
        public required string Key;
        public required FitResult Data;
    }
}
