/*
 * Runs a caller-supplied access on an object through dynamic binding, yielding default(T) when
 * binding fails; other exceptions still propagate.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Cyvaza.Core.Extensions
{
    public static class DynamicExtensions
    {
        public static T TryCall<T>(this Object o, Func<dynamic, T> access)
        {
            try
            {
                return access((dynamic)o);
            }
            catch (RuntimeBinderException)
            {
                return default(T);
            }
        }
    }
}
