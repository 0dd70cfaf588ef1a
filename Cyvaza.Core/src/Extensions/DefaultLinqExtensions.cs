/*
 * A plain ILinqExtensions<T> implementation that does no caching or query batching: each method
 * hands back the query unchanged, as an enumerable, or as a deferred computation.
 */
namespace Cyvaza.Core.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    public class DefaultLinqExtensions<T> : ILinqExtensions<T>
    {
        /// <summary>
        /// Dummy implementation.
        /// </summary>
        /// <param name="queryable"></param>
        /// <returns></returns>
        public IQueryable<T> Cacheable(IQueryable<T> queryable)
        {
            // There is no null check here, so a null queryable comes back as null.
            return queryable;
        }

        /// <summary>
        /// Dummy implementation.
        /// </summary>
        /// <param name="queryable"></param>
        /// <returns></returns>
        public IEnumerable<T> ToFuture(IQueryable<T> queryable)
        {
            if (queryable == null) { throw new ArgumentNullException("queryable"); }

            // AsEnumerable does not run the query; it runs when the result is enumerated.
            return queryable.AsEnumerable();
        }

        /// <summary>
        /// Dummy implementation.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="selector"></param>
        /// <returns></returns>
        public Lazy<TResult> ToFutureValue<TResult>(IQueryable<T> query, Expression<Func<IQueryable<T>, TResult>> selector)
        {
            if (query == null) { throw new ArgumentNullException("query"); }
            if (selector == null) { throw new ArgumentNullException("selector"); }

            // The selector expression is compiled once per call and runs on the first read of
            // Lazy.Value, and the Lazy keeps that result for later reads.
            var compiled = selector.Compile();

            return new Lazy<TResult>(() => compiled(query));
        }
    }
}
