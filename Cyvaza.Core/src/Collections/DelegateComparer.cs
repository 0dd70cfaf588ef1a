/*
 * Wraps a Comparison<T> delegate as both a generic and a non-generic comparer; each comparison is
 * forwarded to the stored delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyvaza.Core.Collections
{
    public sealed class DelegateComparer<T> : IComparer<T>, IComparer
    {
        private readonly Comparison<T> _comparison;
        
        /// <summary>
        /// A null delegate is refused here, so Compare never calls through null.
        /// </summary>
        public DelegateComparer(Comparison<T> comparison)
        {
            if (comparison == null)
            {
                throw new ArgumentNullException("comparison");
            }

            _comparison = comparison;
        }

        public int Compare(T x, T y)
        {
            return _comparison(x, y);
        }
        
        int IComparer.Compare(Object x, Object y)
        {
            // The casts throw InvalidCastException when either object is not a T.
            return Compare((T)x, (T)y);
        }
    }
}
