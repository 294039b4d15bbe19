/*
 * Tests the pieces that need no web context: scoped lookups in BindingContext, member names from
 * expressions, delegate caching, and JsOptions merging in a plain request-items table.
 */
using System.Collections;
using System.Collections.Generic;
using Forms.ClientOptions;
using Forms.FormBinders;
using Forms.Reflection;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class CoreTests
    {
        public class Person { public Address Address { get; set; } public List<Address> Items { get; set; } }

        public Person Model { get; set; }

        [Fact]
        public void BindingContextScopesShadowAndDropTheirEntries()
        {
            var context = new BindingContext();
            var outer = new BindableObject<int>(1, "a", null, "a", true);
            var inner = new BindableObject<int>(2, "b", null, "b", true);
            context.Add("model", outer);

            context.Push();
            // Model differs from model only in case, so inside the new scope it shadows the outer
            // entry, and the flattened view counts one key.
            context.Add("Model", inner);
            Assert.Same(inner, context["model"]);
            Assert.Single(context);

            context.Pop();
            // After Pop the outer entry is visible again under any casing.
            Assert.Same(outer, context["MODEL"]);
            Assert.Throws<KeyNotFoundException>(() => context["missing"]);
        }

        [Fact]
        public void ReflectionUtilsNamesTheMemberChain()
        {
            System.Linq.Expressions.Expression<System.Func<Person, string>> city = p => p.Address.City;
            Assert.Equal("Address.City", city.GetFullPropertyName());
            Assert.Equal("City", ReflectionUtils.GetLocalPropertyName(city));
            // A parameterless selector over this object's Model property names the chain starting
            // from Model.
            Assert.Equal("Model.Items", ReflectionUtils.GetFullPropertyName(() => Model.Items));
            Assert.Equal("Items", ReflectionUtils.GetLocalPropertyName(() => Model.Items));
            Assert.Equal(new Dictionary<string, object> { { "Title", "x" }, { "Size", 2 } }, ReflectionUtils.ToDictionary(new { Title = "x", Size = 2 }));
        }

        [Fact]
        public void ExpressionCacheNeverSharesADelegateBetweenCapturedValues()
        {
            var delegates = new List<System.Func<Person, int>>();
            foreach (var offset in new[] { 1, 2 })
                delegates.Add(ExpressionCache.CompileAndCache<Person, int>(p => offset));

            Assert.Equal(1, delegates[0](null));
            Assert.Equal(2, delegates[1](null));
        }

        [Fact]
        public void JsOptionsMergeSelectorsAndOverwriteOptionsInTheRequestItems()
        {
            var items = new Hashtable();
            // Each JsOptions over the same items table sees what earlier instances stored. With
            // the last argument false, the two Selectors dictionaries end up merged into two
            // entries. With true, the second grid value replaces the first.
            new JsOptions(items).Add("Selectors", new Dictionary<string, object> { { "main", "#main" } }, JsOptionsScope.Local, false);
            new JsOptions(items).Add("Selectors", new Dictionary<string, object> { { "row", ".row" } }, JsOptionsScope.Local, false);
            new JsOptions(items).Add("grid", 1, JsOptionsScope.Local, true);
            new JsOptions(items).Add("grid", 2, JsOptionsScope.Local, true);

            var options = new JsOptions(items);
            Assert.Equal(2, ((IDictionary<string, object>)options.GetPageOptions()["Selectors"]).Count);
            Assert.Equal(2, options.GetPageOptions()["grid"]);
            // Local options reach only the page options.
            Assert.Empty(options.GetGlobalOptions());
        }
    }
}
