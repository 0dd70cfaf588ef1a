/*
 * One-way flag: Signal atomically sets it and returns true only for the first call. A default
 * instance starts unset.
 */
using System.Threading;

namespace Cyvaza.Core
{
    [global::System.Serializable]
    public struct ThreadSafeFlag
    {
        private int _value;

        public bool Value
        {
            get
            {
                return Thread.VolatileRead(ref _value) != 0;
            }
        }

        public static implicit operator bool(ThreadSafeFlag flag)
        {
            return flag.Value;
        }

        /// <summary>
        /// Copying the struct copies the flag, so signal the shared instance itself.
        /// </summary>
        public bool Signal()
        {
            return Interlocked.Exchange(ref _value, 1) == 0;
        }
    }
}
