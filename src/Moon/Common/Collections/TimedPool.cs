/*
 * Values are pooled in per-key groups. Return pushes a value onto its key's list, creating the
 * group on first use, and stamps the group with the current time. TryRetrieve pops the newest
 * value, and TryEvict drops whole groups whose last return is old enough. Each step reports to the
 * TActions callbacks. The enumerator hands out each group's key, stamp and live value list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Moon.Common.Collections
{
    /// <summary>
    /// Pools values per key and remembers when each key was last returned to, so idle groups can
    /// be evicted by age.
    /// </summary>
    public class TimedPool<TKey, TValue, TActions> where TActions : struct, ITimedPoolActions<TKey, TValue>
    {
        /// <summary>
        /// TryRetrieve leaves the stamp alone, so a group emptied by retrievals still ages from its
        /// last Return.
        /// </summary>
        internal class Group
        {
            public readonly List<TValue> Values = new List<TValue>();
            public long LastReturnMillis;
        }

        private readonly Dictionary<TKey, Group> m_groups = new Dictionary<TKey, Group>();
        /// <summary>
        /// This field is never assigned here, so it starts as default(TActions). Being a struct
        /// field, any state the callbacks change lives in this copy, not in one the caller holds.
        /// </summary>
        private TActions m_actions;

        /// <summary>
        /// Stopwatch ticks become milliseconds by multiplying before dividing, which keeps
        /// sub-second precision: 25,000,000 ticks at 10,000,000 per second give 2,500 ms.
        /// </summary>
        private static long NowMillis => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        public bool TryRetrieve(TKey key, out TValue value)
        {
            // An emptied group stays in the dictionary, and retrieval from it fails until a Return
            // refills it or TryEvict removes it.
            if (m_groups.TryGetValue(key, out var group) && group.Values.Count > 0)
            {
                // Taking the last value makes each group a stack, so the newest returned value is
                // reused first and no elements shift.
                value = group.Values[group.Values.Count - 1];
                group.Values.RemoveAt(group.Values.Count - 1);
                m_actions.OnRetrieveFromPool(key, value);
                return true;
            }

            value = default;
            return false;
        }

        public void Return(TKey key, TValue value)
        {
            if (!m_groups.TryGetValue(key, out var group))
            {
                group = new Group();
                m_groups.Add(key, group);
                m_actions.OnGroupCreated(key);
            }

            group.Values.Add(value);
            // Every return refreshes the whole group's age, so one recent return keeps all of its
            // older values from eviction.
            group.LastReturnMillis = NowMillis;
            m_actions.OnReturnedToPool(key, value);
        }

        /// <summary>
        /// Evicts every group whose last return is at least minimumAgeMillis old; true if any was.
        /// </summary>
        public bool TryEvict(double minimumAgeMillis)
        {
            var now = NowMillis;
            var evicted = new List<TKey>();

            foreach (var pair in m_groups)
            {
                // A group last returned to 300 ms ago survives a call with 500 but is evicted by
                // one with 300 or less. An empty group is evicted the same way, with no
                // OnEvictedFromPool calls.
                if (now - pair.Value.LastReturnMillis < minimumAgeMillis)
                    continue;

                foreach (var value in pair.Value.Values)
                    m_actions.OnEvictedFromPool(pair.Key, value);

                evicted.Add(pair.Key);
            }

            // Removal waits until after the walk because changing a Dictionary while enumerating
            // it throws.
            foreach (var key in evicted)
            {
                m_groups.Remove(key);
                m_actions.OnGroupDestroyed(key);
            }

            return evicted.Count > 0;
        }

        public Enumerator GetEnumerator() => new Enumerator(m_groups.GetEnumerator());

        /// <summary>
        /// Yields each key with the time of its last return in milliseconds and its pooled values.
        /// </summary>
        public struct Enumerator : IEnumerator<(TKey, long, ValueEnumerable)>
        {
            private Dictionary<TKey, Group>.Enumerator m_inner;

            internal Enumerator(Dictionary<TKey, Group>.Enumerator inner)
            {
                m_inner = inner;
            }

            /// <summary>
            /// This hands out the pool's own list, not a copy. Changing the pool mid-walk makes the
            /// next MoveNext throw.
            /// </summary>
            public (TKey, long, ValueEnumerable) Current =>
                (m_inner.Current.Key, m_inner.Current.Value.LastReturnMillis, new ValueEnumerable(m_inner.Current.Value.Values));

            object IEnumerator.Current => Current;

            public bool MoveNext() => m_inner.MoveNext();

            public void Reset() => throw new System.NotSupportedException();

            public void Dispose() => m_inner.Dispose();
        }

        public readonly struct ValueEnumerable : IEnumerable<TValue>
        {
            private readonly List<TValue> m_values;

            internal ValueEnumerable(List<TValue> values)
            {
                m_values = values;
            }

            public List<TValue>.Enumerator GetEnumerator() => m_values.GetEnumerator();

            IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
