// Stand-in for the TorveNor platform's core types (BusinessRuleException, TimeBoundCache): plain, in memory.
using System;
using System.Collections.Generic;

namespace TorveNor
{
    /// <summary>A rule of the business was broken; its message is meant for the designer.</summary>
    public class BusinessRuleException : Exception
    {
        public BusinessRuleException(string message) : base(message) { }
    }

    /// <summary>
    /// A cache whose entries expire when unused for the sliding time or older than the absolute time.
    /// A missing or expired key reads as default.
    /// </summary>
    public class TimeBoundCache<TKey, TValue>
    {
        private readonly TimeSpan _slidingExpiration;
        private readonly TimeSpan _absoluteExpiration;
        private readonly Dictionary<TKey, (TValue Value, DateTime Created, DateTime LastUsed)> _entries = new Dictionary<TKey, (TValue, DateTime, DateTime)>();

        public TimeBoundCache(TimeSpan slidingExpiration, TimeSpan absoluteExpiration)
        {
            _slidingExpiration = slidingExpiration;
            _absoluteExpiration = absoluteExpiration;
        }

        public TValue this[TKey key]
        {
            get
            {
                lock (_entries)
                {
                    DateTime now = DateTime.UtcNow;
                    if (!_entries.TryGetValue(key, out var entry))
                        return default;
                    if (now - entry.LastUsed >= _slidingExpiration || now - entry.Created >= _absoluteExpiration)
                    {
                        _entries.Remove(key);
                        return default;
                    }
                    _entries[key] = (entry.Value, entry.Created, now);
                    return entry.Value;
                }
            }
            set
            {
                lock (_entries)
                {
                    DateTime now = DateTime.UtcNow;
                    _entries[key] = (value, now, now);
                }
            }
        }
    }
}
