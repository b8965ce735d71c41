/*
 * Keeps values by key for one fixed lifetime. Add stamps each value with the current time plus the
 * lifetime, which overwrites any earlier value and restarts its clock. TryGetValue treats an entry
 * whose stamp has passed as absent. Expired entries are only ignored and are never removed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace StorePlugin
{
    /// <summary>A thread-safe cache whose entries expire once their lifetime has passed.</summary>
    public class InMemoryCache<TKey, TValue> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime Expires)> _entries = new();
        private readonly TimeSpan _lifetime;

        public InMemoryCache(TimeSpan lifetime)
        {
            _lifetime = lifetime;
        }

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            if (_entries.TryGetValue(key, out var entry) && entry.Expires > DateTime.UtcNow)
            {
                value = entry.Value;
                return true;
            }

            value = default;
            return false;
        }

        public void Add(TKey key, TValue value)
        {
            _entries[key] = (value, DateTime.UtcNow + _lifetime);
        }
    }
}
