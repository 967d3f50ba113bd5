/*
 * Keeps rendered frame data in memory under a byte budget, with the most recently used entries
 * held longest. Every lookup and store takes one lock, so callers on different threads are
 * serialized. A dictionary finds entries by key, and a linked list orders them from most recent at
 * the head to least recent at the tail. The running byte total is the sum of `FrameData.Bytes`
 * over the retained entries.
 */
using System;
using System.Collections.Generic;
using Dravario.FLIM;

namespace VelbeTia.Services
{
    /// <summary>Byte-budgeted LRU of rendered frame data keyed by file + frame time range.
    /// The budget governs retained bytes; `Store`'s eviction loop keeps at least the newest
    /// `FrameData` even when a single frame exceeds the budget.</summary>
    public sealed class FrameDataCache : IFrameDataCache
    {
        /// <summary>
        /// Stores its own key so that evicting a tail node can also remove the matching dictionary
        /// entry.
        /// </summary>
        private sealed class Entry { public required string Key; public required FrameData Data; }

        private readonly long _budgetBytes;
        private long _bytes;
        private readonly object _gate = new();
        private readonly LinkedList<Entry> _lru = new();
        private readonly Dictionary<string, LinkedListNode<Entry>> _map = new();

        public FrameDataCache(long budgetBytes = 512L << 20)
        {
            // A zero or negative budget becomes 1 byte, so each new store then evicts every older
            // entry that reports a nonzero size.
            _budgetBytes = Math.Max(1, budgetBytes);
        }

        public long Bytes { get { lock (_gate) return _bytes; } }
        public int Count { get { lock (_gate) return _map.Count; } }

        /// <summary>
        /// Joins the file name and the offset and duration ticks with '|' separators, so each
        /// distinct file and time window gets its own slot.
        /// </summary>
        private static string Key(string file, long offsetTicks, long durationTicks)
            => file + "|" + offsetTicks + "|" + durationTicks;

        public bool TryGet(string file, long offsetTicks, long durationTicks, out FrameData data)
        {
            var k = Key(file, offsetTicks, durationTicks);
            lock (_gate)
            {
                if (_map.TryGetValue(k, out var node))
                {
                    // Moving the hit to the head is what makes the tail the eviction candidate.
                    _lru.Remove(node); _lru.AddFirst(node);   // MRU
                    data = node.Value.Data;
                    return true;
                }
            }
            data = default;
            return false;
        }

        public void Store(string file, long offsetTicks, long durationTicks, in FrameData data)
        {
            var k = Key(file, offsetTicks, durationTicks);
            lock (_gate)
            {
                // Replacing an existing key swaps the data, corrects the byte total by the size
                // difference and marks the entry most recent.
                if (_map.TryGetValue(k, out var existing))
                {
                    _bytes -= existing.Value.Data.Bytes;
                    existing.Value.Data = data;
                    _bytes += data.Bytes;
                    _lru.Remove(existing); _lru.AddFirst(existing);
                    return;
                }
                var entry = new Entry { Key = k, Data = data };
                var node = new LinkedListNode<Entry>(entry);
                _lru.AddFirst(node);
                _map[k] = node;
                _bytes += data.Bytes;

                // Evict from the LRU tail until within budget; keep at least the new entry.
                while (_bytes > _budgetBytes && _lru.Last is { } tail && !ReferenceEquals(tail, node))
                {
                    _bytes -= tail.Value.Data.Bytes;
                    _map.Remove(tail.Value.Key);
                    _lru.RemoveLast();
                }
            }
        }

        public void Clear()
        {
            lock (_gate) { _lru.Clear(); _map.Clear(); _bytes = 0; }
        }
    }
}
