/*
 * Pools playables by key, storing them as untyped Playable handles in a TimedPool and
 * reinterpreting them as the typed playable on the way in and out. TryLease takes a pooled
 * playable for a key, and the actions reset its speed to 1 as it comes out. TryReturn puts a valid
 * one back. TryEvict passes a minimum age to the pool, and the eviction callback destroys any
 * evicted playable that is still valid. While PlayablePoolUtil.IsDisabled is set, leasing and
 * returning do nothing and report false.
 */
namespace Moon
{
    using Moon.Common.Collections;
    using System;
    using System.Collections.Generic;
    using UnityEngine.Playables;
    
    public struct PlayablePoolActions<TKey> : ITimedPoolActions<TKey, Playable>
    {
        public void OnGroupCreated(TKey key) {
        }
        
        public void OnGroupDestroyed(TKey key) {
        }
        
        /// <summary>
        /// A leased playable runs at normal speed, whatever speed it was held at before its return.
        /// </summary>
        public void OnRetrieveFromPool(TKey key, Playable value) {
            value.SetSpeed(1);
        }
        
        public void OnReturnedToPool(TKey key, Playable value) {
        }
        
        public void OnEvictedFromPool(TKey key, Playable value) {
            if (value.IsValid())
                value.Destroy();
        }
    }
    
    /// <summary>
    /// Copies of this struct share one m_data; a default instance has a null m_data, which the
    /// lease, return and evict methods treat as an empty pool.
    /// </summary>
    public readonly struct PlayablePool<TKey, TPlayable> : IEnumerable<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>> where TKey : IEquatable<TKey> where TPlayable : struct, IPlayable
    {
        private readonly TimedPool<TKey, Playable, PlayablePoolActions<TKey>> m_data;
        
        public PlayablePool() {
            m_data = new TimedPool<TKey, Playable, PlayablePoolActions<TKey>>();
        }
        
        public bool TryLease(TKey key, out TPlayable result) {
            result = default;
            // On failure the result stays default, so the caller has to build a new playable.
            if (PlayablePoolUtil.IsDisabled || m_data == null || !m_data.TryRetrieve(key, out var playable))
                return false;
            // Every playable struct is a single handle, so the untyped value is reinterpreted in place.
            result = System.Runtime.CompilerServices.Unsafe.As<Playable, TPlayable>(ref playable);
            return true;
        }

        public bool TryReturn(TKey key, TPlayable value) {
            // An invalid playable is not stored, and false means the pool did not take it.
            if (PlayablePoolUtil.IsDisabled || m_data == null || !value.IsValid())
                return false;
            m_data.Return(key, System.Runtime.CompilerServices.Unsafe.As<TPlayable, Playable>(ref value));
            return true;
        }
        
        public bool TryEvict(double minimumAgeMillis) {
            return m_data != null && m_data.TryEvict(minimumAgeMillis);
        }
        
        public TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.Enumerator GetEnumerator() {
            return m_data.GetEnumerator();
        }
        
        System.Collections.Generic.IEnumerator<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>> IEnumerable<System.ValueTuple<TKey, long, TimedPool<TKey, Playable, PlayablePoolActions<TKey>>.ValueEnumerable>>.GetEnumerator() {
            return GetEnumerator();
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
