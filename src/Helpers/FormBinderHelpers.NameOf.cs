/*
 * Returns the dot-joined member chain an expression reads, such as Address.City for p =>
 * p.Address.City. The helper argument only limits which views can call it and is never read.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using Forms.Reflection;
using Forms.FormBinders;
using System.Web.Mvc;
using System.Linq;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        public static string NameOf<TModel, TProperty>(this HtmlHelper<BindableObject<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName(expression);
        }
    }
}
