/*
 * Small extension helpers that classify an exception as fatal, search for a substring using a
 * chosen string comparison, and make shallow copies of arrays.
 */
using System;

namespace AntiDebugging
{
    internal static class CoreExtensions
    {
        public static bool IsFatal(this Exception exception)
        {
            return (exception is OutOfMemoryException || exception is System.Threading.ThreadAbortException || exception is StackOverflowException);
        }
     
        public static bool ContainsText(this string source, string other, StringComparison comparisonType)
        {
            return source.IndexOf(other, comparisonType) >= 0;
        }
      
        /// <summary>
        /// Returns null for null input and a new empty array for length zero, so a non-null result
        /// is never the caller's own array; elements are copied shallowly, so reference-type items
        /// stay shared.
        /// </summary>
        public static T[] CopyArray<T>(this T[] arr)
        {
            if (arr == null)
            {
                return null;
            }

            int len = arr.Length;

            if (len == 0)
            {
                return new T[0];
            }

            T[] copy = new T[len];

            Array.Copy(arr, copy, len);

            return copy;
        }
    }
}
