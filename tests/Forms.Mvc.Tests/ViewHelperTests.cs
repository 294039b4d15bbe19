/*
 * Exercises the HTML helper extensions through a helper built over the shared order or a small
 * model. Client ids, classes and options are collected into one script, and client templates are
 * rendered through the view engine and addressed by route. Further tests cover names and ids built
 * from indexer expressions, expression-based naming and null-safe access, ModelState editing by
 * expression, and client validation on a field rendered outside a form.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using Forms.ClientOptions;
using Forms.FormBinders;
using Forms.Mvc.Helpers;
using Forms.Mvc.Validations;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class ViewHelperTests
    {
        /// <summary>
        /// Required on Email is what produces the data-val-required attribute.
        /// </summary>
        public class Signup { [Required] public string Email { get; set; } }

        /// <summary>
        /// Each nested collection holds one entry, so indexed and chained expressions resolve
        /// against real objects.
        /// </summary>
        private static readonly Order order = new Order
        {
            Customer = new Customer { Name = "Ada" },
            Lines = new List<Line> { new Line { Product = "Pen" } },
            Addresses = new[] { new Address() }
        };

        [Fact]
        public void ClientOptionsCollectIntoOneScript()
        {
            var html = Mvc.Html(order);

            // encloseInAttribute returns the id as an attribute, and also records selector "main"
            // as "#main".
            Assert.Equal("id='main'", html.SetId("main", encloseInAttribute: true).ToString());
            // SetClass returns the class and records selector "rows" as ".row". Calling it twice
            // still gives one entry in the script.
            Assert.Equal("row", html.SetClass("row", "rows").ToString());
            Assert.Equal("row", html.SetClass("row", "rows").ToString());
            html.SetOptions("grid", new { pageSize = 20 });

            var script = html.RenderJsOptions().ToString();
            Assert.StartsWith("<script type=\"text/javascript\">", script);
            Assert.Contains("var globalOptions = {};", script);
            // Selectors and named options are serialized together into pageOptions, while
            // globalOptions stays empty.
            Assert.Contains("var pageOptions = {\"Selectors\":{\"main\":\"#main\",\"rows\":\".row\"},\"grid\":{\"pageSize\":20}};", script);
            // The Global scope renders no pageOptions at all.
            Assert.DoesNotContain("pageOptions", html.RenderJsOptions(JsOptionsScope.Global).ToString());
        }

        [Fact]
        public void ClientTemplatesAreWrappedAndAddressedByTheCurrentRoute()
        {
            // The recording engine shows which view name Template asks for and what model it
            // renders with.
            var engine = new RecordingViewEngine();
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(engine);
            var controller = Mvc.Controller();
            var html = Mvc.Html(order, controller);

            // The output is wrapped in a text/stache script whose id defaults to the template
            // name. The body "[Order:]" shows that the page model was passed in.
            Assert.Equal("<script type='text/stache' id='Row'>[Order:]</script>", html.Template("Row").ToString());
            Assert.Equal("Templates/Row", engine.LastName);
            // An explicit id and model replace the defaults.
            Assert.Equal("<script type='text/stache' id='row1'>[Line:]</script>", html.Template("Row", "row1", new Line()).ToString());
            // The URL is the current route's controller plus the template name, and an area data
            // token adds an "/Admin" prefix.
            Assert.Equal("/Orders/Row", html.TemplateUrl("Row"));
            controller.RouteData.DataTokens["area"] = "Admin";
            Assert.Equal("/Admin/Orders/Row", html.TemplateUrl("Row"));
        }

        [Fact]
        public void IndexedNamesCarryTheStringKey()
        {
            var html = Mvc.Html(order);

            // The indexer lambda's parameter is replaced by the string key, so the name becomes
            // "Addresses[home].Street". The id turns brackets and dots into underscores.
            Assert.Equal("Addresses[home].Street", html.NameWithIndexerFor<Order, string>(i => m => m.Addresses[i].Street, "home").ToString());
            Assert.Equal("Addresses_home__Street", html.IdWithIndexerFor<Order, string>(i => m => m.Addresses[i].Street, "home").ToString());
            Assert.Contains("data-valmsg-for=\"Addresses[home].Street\"", html.ValidationMessageWithIndexerFor<Order, string>(i => m => m.Addresses[i].Street, "home").ToString());
            // Only the "b" token inside class is replaced, and the "b" in the id "a-b" is
            // untouched.
            Assert.Equal("<span id=\"a-b\" class=\"a c\">", new MvcHtmlString("<span id=\"a-b\" class=\"a b\">").ReplaceAttribute("class", "b", "c").ToString());
        }

        [Fact]
        public void NamesAndSafeAccessFollowTheExpression()
        {
            // A helper over BindableList<Order> names expressions on the item type Order.
            var list = new BindableList<Order>(new[] { order }, "", null, "model", true);

            Assert.Equal("Customer.Name", Mvc.Html(list).NameOf(o => o.Customer.Name));
            Assert.Equal("Customer.Name", order.NameOf(o => o.Customer.Name));
            Assert.Equal("Product", order.Lines.NameOf(l => l.Product));
            // Get follows members one step at a time, and Execute either applies the function or
            // returns the fallback.
            Assert.Equal("Ada", order.Get(o => o.Customer).Get(c => c.Name).Execute(n => n, "none"));
            // Get on the Lines collection yields no value, so Execute falls back to "none".
            Assert.Equal("none", order.Lines.Get(l => l.Product).Execute(p => p, "none"));
            Assert.Equal("none", new Maybe<string>().Execute(p => p, () => "none"));
            // A null sequence gives an empty result, and a null object projects to the default 0.
            Assert.Empty(((IEnumerable<Line>)null).NullSafeSelect(l => l.Product));
            Assert.Equal(0, ((Line)null).NullSafeProject(l => l.Quantity));
        }

        [Fact]
        public void ModelStateErrorsAreAddedAndRemovedByExpression()
        {
            var state = new ModelStateDictionary();
            // The expression overloads store errors under the member path, "Number" or
            // "Customer.Name".
            state.AddModelError<Order, int>(m => m.Number, "too many");
            state.AddModelError<Order>(m => m.Customer.Name, "required");
            state.AddModelError("Lines[0].Product", "x");
            state.AddModelError("Lines[1].Quantity", "y");
            state.AddError("generic");
            state.AddModelError<Order>(m => m.Date, "past");

            Assert.False(state.IsValidField<Order, int>(m => m.Number));
            Assert.False(state.IsValidField<Order>(m => m.Customer.Name));
            // Every "Lines[...]" entry is removed whatever its index, which covers both rows.
            Assert.True(state.RemoveWithPrefixIndexer<Order>(r => m => m.Lines[r]));
            Assert.True(state.Remove<Order, int>(m => m.Number));
            Assert.True(state.IsValidField<Order>(m => m.Number));
            // Removing the "Customer" prefix drops "Customer.Name". A prefix equal to a whole key,
            // "Date", removes that key.
            Assert.True(state.RemoveWithPrefix<Order>(m => m.Customer));
            Assert.True(state.RemoveWithPrefix<Order>(m => m.Date));
            // Only the model-level error under the empty key is left.
            Assert.Equal("generic", state[string.Empty].Errors.Single().ErrorMessage);
            Assert.Single(state);
        }

        [Fact]
        public void AFieldOutsideAFormCarriesClientValidation()
        {
            var html = Mvc.Html(new Signup());

            // After registering, TextBoxFor emits data-val attributes, which MVC otherwise writes
            // only inside a form.
            html.RegisterFormForValidation();

            Assert.Contains("data-val-required=", html.TextBoxFor(m => m.Email).ToString());
        }
    }
}
