/*
 * Builds an IEqualityComparer<T> from two delegates, one for equality and one for hashing, so
 * hash-based collections can use a custom key rule. The two delegates must agree: items that
 * equals reports as equal need the same getHashCode result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyvaza.Core.Collections
{
    public sealed class DelegateEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;

        private readonly Func<T, int> _getHashCode;

        /// <summary>
        /// Both delegates are required; a null for either throws before any field is set.
        /// </summary>
        public DelegateEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
        {
            if (equals == null)
            {
                throw new ArgumentNullException("equals");
            }

            if (getHashCode == null)
            {
                throw new ArgumentNullException("getHashCode");
            }

            _equals = equals;
            _getHashCode = getHashCode;
        }

        public bool Equals(T x, T y)
        {
            return _equals == null ? Object.Equals(x, y) : _equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return _getHashCode == null ? obj.GetHashCode() : _getHashCode(obj);
        }
    }
}
