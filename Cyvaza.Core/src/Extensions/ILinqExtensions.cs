/*
 * Declares a provider that hands out per-element-type query helpers; each helper wraps an
 * IQueryable as cacheable, as a future sequence, or as a lazy result computed by a selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Cyvaza.Core.Extensions
{
    public interface ILinqExtensionsProvider
    {
        ILinqExtensions<T> Provide<T>();
    }

    public interface ILinqExtensions<T>
    {
        IQueryable<T> Cacheable(IQueryable<T> queryable);
        IEnumerable<T> ToFuture(IQueryable<T> queryable);
        Lazy<TResult> ToFutureValue<TResult>(IQueryable<T> query, Expression<Func<IQueryable<T>, TResult>> selector);
    }
}
