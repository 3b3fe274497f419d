namespace Moon
{
    using Moon.Common.Collections;
    using System;
    using System.Collections.Generic;
    using UnityEngine.Playables;
    
    /// <summary>
    /// Callbacks the timed pool invokes as groups are created or destroyed and as playables are
    /// leased, returned or evicted.
    /// </summary>
    public struct PlayablePoolActions<TKey> : ITimedPoolActions<TKey, Playable>
    {
        public void OnGroupCreated(TKey key) {
        }
        
        public void OnGroupDestroyed(TKey key) {
        }
        
        public void OnRetrieveFromPool(TKey key, Playable value) {
        }
        
        public void OnReturnedToPool(TKey key, Playable value) {
        }
        
        public void OnEvictedFromPool(TKey key, Playable value) {
        }
    }
    
    /// <summary>
    /// Pools playables per key; values are stored as the untyped Playable and exposed as TPlayable
    /// to callers.
    /// </summary>
    public readonly struct PlayablePool<TKey, TPlayable> : IEnumerable<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>> where TKey : IEquatable<TKey> where TPlayable : struct, IPlayable
    {
        private readonly TimedPool<TKey, Playable, PlayablePoolActions<TKey>> m_data;
        
        /// <summary>
        /// A parameterless struct constructor runs only when called explicitly; a default instance
        /// skips it.
        /// </summary>
        public PlayablePool() {
            m_data = default;
        }
        
        /// <summary>
        /// Returns false when no playable is available for the key; result is then default.
        /// </summary>
        public bool TryLease(TKey key, out TPlayable result) {
            result = default;
            return default(bool);
        }

        /// <summary>
        /// Returns false if the value could not be taken back into the pool for this key.
        /// </summary>
        public bool TryReturn(TKey key, TPlayable value) {
            return default(bool);
        }
        
        /// <summary>
        /// The age threshold is in milliseconds, so 2000 evicts only entries idle for at least two
        /// seconds.
        /// </summary>
        public bool TryEvict(double minimumAgeMillis) {
            return default(bool);
        }
        
        /// <summary>
        /// Struct enumerator avoids boxing when used with foreach directly.
        /// </summary>
        public TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.Enumerator GetEnumerator() {
            return default;
        }
        
        /// <summary>
        /// Yields each key with a long and its pooled values.
        /// </summary>
        System.Collections.Generic.IEnumerator<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>> IEnumerable<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>>.GetEnumerator() {
            return default;
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return default;
        }
    }
}
