namespace Moon.Common.Collections
{
    /// <summary>
    /// Callbacks a TimedPool invokes as key groups come and go and as values are retrieved,
    /// returned or evicted.
    /// </summary>
    public interface ITimedPoolActions<TKey, TValue>
    {
        void OnGroupCreated(TKey key);
        void OnGroupDestroyed(TKey key);
        void OnRetrieveFromPool(TKey key, TValue value);
        void OnReturnedToPool(TKey key, TValue value);
        void OnEvictedFromPool(TKey key, TValue value);
    }
}
