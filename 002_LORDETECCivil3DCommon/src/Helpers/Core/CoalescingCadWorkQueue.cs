/*
 * Keeps values in insertion order and coalesces duplicates: Add drops every earlier entry with the
 * same session object (compared by reference), generation and key, appends the new value at the
 * tail, and returns the dropped values to the caller. Entries are read and removed from the head
 * or by predicate. The queue has no locking of its own.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Helpers.Core
{
    internal sealed class CoalescingCadWorkQueue<T>
    {
        private readonly LinkedList<Entry> _items = new LinkedList<Entry>();

        internal int Count { get { return _items.Count; } }

        /// <summary>
        /// Example: the queue holds (s,1,"A",x) and (s,1,"B",y). Add(s,1,"A",z) returns [x] and
        /// leaves y then z, so a replaced value moves to the end rather than keeping its old place.
        /// </summary>
        internal List<T> Add(object sessionIdentity, long generation, string key, T value)
        {
            List<T> replaced = new List<T>();
            // A null or empty key skips coalescing, so each such value is simply appended.
            if (!string.IsNullOrEmpty(key))
            {
                LinkedListNode<Entry> node = _items.First;
                while (node != null)
                {
                    // The next node is saved first because Remove detaches the current node, which
                    // would break the walk.
                    LinkedListNode<Entry> next = node.Next;
                    Entry entry = node.Value;
                    // SessionIdentity is typed object, so == here compares references, not values.
                    if (entry.SessionIdentity == sessionIdentity &&
                        entry.Generation == generation &&
                        string.Equals(entry.Key, key, StringComparison.Ordinal))
                    {
                        replaced.Add(entry.Value);
                        _items.Remove(node);
                    }
                    node = next;
                }
            }

            _items.AddLast(new Entry
            {
                SessionIdentity = sessionIdentity,
                Generation = generation,
                Key = key,
                Value = value
            });

            return replaced;
        }

        internal bool TryPeek(out T value)
        {
            if (_items.First == null)
            {
                value = default(T);
                return false;
            }

            value = _items.First.Value.Value;
            return true;
        }

        /// <summary>
        /// This removes only the first match in queue order; the predicate is not called on entries
        /// after it.
        /// </summary>
        internal bool TryTakeFirst(Predicate<T> predicate, out T value)
        {
            LinkedListNode<Entry> node = _items.First;
            while (node != null)
            {
                if (predicate(node.Value.Value))
                {
                    value = node.Value.Value;
                    _items.Remove(node);
                    return true;
                }
                node = node.Next;
            }

            value = default(T);
            return false;
        }

        internal bool Remove(T value)
        {
            LinkedListNode<Entry> node = _items.First;
            while (node != null)
            {
                // Matches by reference identity and removes only the first such entry.
                if (ReferenceEquals(node.Value.Value, value))
                {
                    _items.Remove(node);
                    return true;
                }
                node = node.Next;
            }
            return false;
        }

        internal void RemoveFirst()
        {
            if (_items.First != null)
                _items.RemoveFirst();
        }

        /// <summary>
        /// Returns the removed values in queue order; an empty list means nothing matched.
        /// </summary>
        internal List<T> RemoveWhere(Predicate<T> predicate)
        {
            List<T> removed = new List<T>();
            LinkedListNode<Entry> node = _items.First;
            while (node != null)
            {
                LinkedListNode<Entry> next = node.Next;
                if (predicate(node.Value.Value))
                {
                    removed.Add(node.Value.Value);
                    _items.Remove(node);
                }
                node = next;
            }
            return removed;
        }

        private sealed class Entry
        {
            internal object SessionIdentity;
            internal long Generation;
            internal string Key;
            internal T Value;
        }
    }
}
