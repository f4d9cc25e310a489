/*
 * Detects repeated event ids with bounded memory, guarded by one lock. Reserve first drops expired
 * committed entries. It then returns Committed for a finished id, or InFlight with a task that
 * yields true on Commit and false on Release. A new id is appended and returns Reserved. Commit
 * and Release on an unknown id do nothing. Uncommitted entries are never expired or trimmed, so
 * every Reserved result needs a later Commit or Release, or the entry and its waiters stay
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Completion is set only for InFlight results.
/// </summary>
internal sealed record EventReservation(EventReservationState State, Task<bool>? Completion);

internal sealed class ExpiringEventDeduplicator
{
    private readonly int _capacity;
    private readonly TimeSpan _expiration;
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are kept in reservation order, not commit order. Removal walks from the oldest.
    /// </summary>
    private readonly LinkedList<Entry> _age = new();
    private readonly object _gate = new();

    public ExpiringEventDeduplicator(int capacity, TimeSpan expiration)
    {
        _capacity = capacity;
        _expiration = expiration;
    }

    public EventReservation Reserve(string eventId, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Expiry runs before the lookup, so an expired id is reserved again as new.
            RemoveExpired(now);
            if (_entries.TryGetValue(eventId, out var node))
            {
                return node.Value.Committed
                    ? new EventReservation(EventReservationState.Committed, null)
                    : new EventReservation(EventReservationState.InFlight, node.Value.Completion.Task);
            }

            var added = _age.AddLast(new Entry(eventId));
            _entries.Add(eventId, added);
            return new EventReservation(EventReservationState.Reserved, null);
        }
    }

    public void Commit(string eventId, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(eventId, out var node)) return;
            node.Value.Committed = true;
            // ExpiresAt is set only at commit. RemoveExpired checks Committed first, so the unset
            // value on in-flight entries is never compared.
            node.Value.ExpiresAt = now + _expiration;
            node.Value.Completion.TrySetResult(true);
            // Removes the oldest committed entries until the count fits, skipping in-flight ones,
            // so the count can stay over capacity. Example with capacity 2: A committed, B in
            // flight, C just committed; A is removed and the count becomes 2.
            TrimToCapacity();
        }
    }

    public void Release(string eventId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(eventId, out var node)) return;
            // Removing the entry lets a later Reserve of this id return Reserved. Waiters receive
            // false.
            _entries.Remove(eventId);
            _age.Remove(node);
            node.Value.Completion.TrySetResult(false);
        }
    }

    private void RemoveExpired(DateTimeOffset now)
    {
        for (var node = _age.First; node is not null;)
        {
            var next = node.Next;
            if (node.Value.Committed && node.Value.ExpiresAt <= now) Remove(node);
            node = next;
        }
    }

    private void TrimToCapacity()
    {
        for (var node = _age.First; _entries.Count > _capacity && node is not null;)
        {
            var next = node.Next;
            if (node.Value.Committed) Remove(node);
            node = next;
        }
    }

    private void Remove(LinkedListNode<Entry> node)
    {
        _age.Remove(node);
        _entries.Remove(node.Value.EventId);
    }

    private sealed class Entry
    {
        public Entry(string eventId)
        {
            EventId = eventId;
            // Continuations run asynchronously, so awaiting code does not resume inline while
            // Commit or Release still holds the lock.
            Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string EventId { get; }
        public bool Committed { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public TaskCompletionSource<bool> Completion { get; }
    }
}
