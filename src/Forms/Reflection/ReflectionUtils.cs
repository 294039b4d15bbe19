using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Reflection
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// The member chain of the expression as a dotted path, e.g. x =&gt; x.Address.City gives
        /// "Address.City" and () =&gt; Model.Items gives "Model.Items". The chain stops at the first
        /// node that is not a member access.
        /// </summary>
        public static string GetFullPropertyName<T, P>(this Expression<Func<T, P>> expression)
        {
            return getMemberPath(expression);
        }

        public static string GetFullPropertyName<P>(this Expression<Func<P>> expression)
        {
            return getMemberPath(expression);
        }

        /// <summary>
        /// The name of the last member in the chain, e.g. x =&gt; x.Address.City gives "City".
        /// </summary>
        public static string GetLocalPropertyName<T, P>(this Expression<Func<T, P>> expression)
        {
            return getMemberPath(expression).Split('.').Last();
        }

        public static string GetLocalPropertyName<P>(this Expression<Func<P>> expression)
        {
            return getMemberPath(expression).Split('.').Last();
        }

        /// <summary>
        /// The public properties of an object, such as an anonymous one, by name.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(object value)
        {
            return value.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(value));
        }

        private static string getMemberPath(LambdaExpression expression)
        {
            var names = new List<string>();
            for (var member = expression.Body as MemberExpression; member != null; member = member.Expression as MemberExpression)
                names.Insert(0, member.Member.Name);

            return string.Join(".", names);
        }
    }
}
