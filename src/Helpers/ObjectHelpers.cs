/*
 * Provides extension methods that let callers project a possibly null sequence or object without a
 * null check of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Mvc.Helpers
{
    public static class ObjectHelpers
    {
        public static IEnumerable<TResult> NullSafeSelect<TSource, TResult>(
            this IEnumerable<TSource> source,
            Func<TSource, TResult> selector)
        {
            // A null source becomes an empty sequence, so the selector is never called and
            // enumeration yields nothing.
            if (source == null)
                source = Enumerable.Empty<TSource>();

            return source.Select(selector);
        }

        public static P NullSafeProject<T, P>(this T entity, Func<T, P> projection) where T : class
        {
            if (entity == null)
                return default(P);

            return projection(entity);
        }
    }
}
