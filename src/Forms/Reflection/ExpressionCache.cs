using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Forms.Reflection
{
    public static class ExpressionCache
    {
        // Keyed by the expression instance itself: two expressions that print the same can still
        // capture different values, so they never share a delegate.
        private static readonly ConditionalWeakTable<LambdaExpression, Delegate> _compiled = new ConditionalWeakTable<LambdaExpression, Delegate>();

        public static Func<T, P> CompileAndCache<T, P>(Expression<Func<T, P>> expression)
        {
            return (Func<T, P>)_compiled.GetValue(expression, e => e.Compile());
        }
    }
}
