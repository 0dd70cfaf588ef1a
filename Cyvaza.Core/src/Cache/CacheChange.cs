namespace Cyvaza.Core.Cache
{
    /// <summary>
    /// One notification of an ICache: what happened to which key, and the value concerned.
    /// </summary>
    public class CacheChange<TKey, TValue>
    {
        public CacheChange(CacheChangeType changeType, TKey key, TValue value)
        {
            ChangeType = changeType;
            Key = key;
            Value = value;
        }

        public CacheChangeType ChangeType { get; private set; }
        public TKey Key { get; private set; }
        public TValue Value { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1}", ChangeType, Key);
        }
    }
}
