/*
 * Renders forms and renderers through real HtmlHelpers over fake contexts and feeds the output
 * back through the JSON binder, so each test checks a round trip and not just strings. withBound
 * places a bindable in a request's BindingContext, and hiddenFields scrapes rendered fields back
 * into a posted form. The last test swaps in a recording view engine and a fake server to watch
 * templates and child actions.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Mvc.FormBinders;
using Forms.Mvc.Helpers;
using Forms.Mvc.ModelBinders;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class ClientFormTests
    {
        private static readonly List<Line> lines = new List<Line> { new Line { Product = "Pen", Quantity = 2 }, new Line { Product = "Ink", Quantity = 1 } };
        private static readonly Order order = new Order { Number = 7, Customer = new Customer { Name = "Ada" }, Lines = lines };

        private static NameValueCollection hiddenFields(string html)
        {
            var form = new NameValueCollection();
            // The pattern matches exactly the markup that ElementRenderer writes. Decoding
            // reverses its attribute encoding, and a repeated name keeps the last value.
            foreach (Match field in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\""))
                form[HttpUtility.HtmlDecode(field.Groups[1].Value)] = HttpUtility.HtmlDecode(field.Groups[2].Value);
            return form;
        }

        private static ControllerContext withBound(string key, IBindable bindable)
        {
            var controller = Mvc.Controller();
            var context = new BindingContext();
            // The key goes into the context's outermost scope, so helpers see it as already bound
            // for the request.
            context.Add(key, bindable);
            controller.HttpContext.Items["_bindablePathDictionary"] = context;
            return controller;
        }

        [Fact]
        public void TheFormWritesItsTagAndFieldsThatTheBinderReadsBack()
        {
            var writer = new StringWriter();
            var html = Mvc.Html(order, writer: writer);
            // The arguments are form id, action, controller, verb, encoding, extra attributes and
            // async true. The asserts find them as id, action /Orders/Save, method, enctype, class
            // and data-async. The hidden-form class and the container selector are expected to
            // default to js-hidden-form and body.
            using (var form = html.BeginClientForm("orderForm", "Save", "Orders", HttpVerb.Post, EncType.MultipartFormData, new { @class = "order" }, true))
                writer.Write(form.Bind(m => m.Customer).ThenBind(m => m.Lines).ToHtmlString());

            var page = writer.ToString();
            Assert.Matches("^<form [^>]*action=\"/Orders/Save\"", page);
            foreach (var attribute in new[] { "id=\"orderForm\"", "method=\"post\"", "enctype=\"multipart/form-data\"", "class=\"order\"", "data-async=\"true\"", "data-hidden-form-target-class=\"js-hidden-form\"", "data-controller-container-selector=\"body\"" })
                Assert.Contains(attribute, page.Substring(0, page.IndexOf('>')));
            Assert.EndsWith("</form>", page);

            // Posting the scraped fields back, binding customer and lines should rebuild both
            // values. Each should also be registered under its key with the path it was rendered
            // with.
            var controller = Mvc.Controller(hiddenFields(page));
            var customer = (Customer)FormJsonBinderTests.Bind(controller, new FormJsonAttribute { Key = "customer" }, "customer", typeof(Customer));
            var postedLines = (List<Line>)FormJsonBinderTests.Bind(controller, new FormJsonAttribute { Key = "lines" }, "lines", typeof(List<Line>));
            Assert.Equal("Ada", customer.Name);
            Assert.Equal(new[] { "Pen", "Ink" }, postedLines.Select(l => l.Product));
            var bound = (BindingContext)controller.HttpContext.Items["_bindablePathDictionary"];
            Assert.Equal("Customer", bound["customer"].ParsedPath);
            Assert.Equal("Lines", bound["lines"].ParsedPath);
        }

        [Fact]
        public void AListFormCarriesOnFromTheRequestsModel()
        {
            // With nothing bound for the request, the list form wraps the view's model in a new
            // root named model.
            var fresh = Mvc.Html(lines).BeginClientForm<Line, Line>();
            Assert.Equal(lines, fresh.BindableRoot);
            Assert.Equal("model", fresh.BindableRoot.Name);

            var bound = new BindableList<Line>(lines, "order.Lines", null, "Lines", true);
            var form = Mvc.Html(lines, withBound("model", bound)).BeginClientForm<Line, Line>();
            Assert.Same(bound, form.BindableRoot);
            // While Ink is current, Product binds from it, and its path extends the reused root's
            // path order.Lines.
            using (bound.WithCurrentItem(lines[1]))
            {
                var fields = hiddenFields(form.Bind(l => l.Product).ToHtmlString());
                Assert.Equal("\"Ink\"", fields["_view.Product"]);
                Assert.Equal("\"order.Lines.Product\"", fields["_view.Product.fullpath"]);
            }
        }

        [Fact]
        public void RenderersStartAtTheModelAndAreBuiltPerItemWhileItIsCurrent()
        {
            var model = new BindableObject<Order>(order, "", null, "model", true);
            var renderer = Mvc.Html(order, withBound("model", model)).GetRenderer();
            // A renderer for a bound model starts with exactly that bindable, flagged IsModel.
            Assert.True(Assert.Single(renderer.Bindables).IsModel);
            Assert.Same(model, renderer.Root);

            var list = new BindableList<Line>(lines, "", null, "model", true);
            var html = Mvc.Html(lines, withBound("model", list));
            var seen = new List<Line>();
            // The callback runs once while GetRenderer is being called, when no item is current,
            // and again for each item passed in. That is why seen starts with null.
            var perItem = html.GetRenderer(r => { seen.Add(r.Root.Current); r.ThenBind(l => l.Product); });
            var future = html.GetFutureFor((item, r) => item.Execute(l => l.Product + ":" + r.Root.Current.Quantity, "none"));

            using (list.WithCurrentItem(lines[0]))
            {
                // Bindables[1] is the Product child, since index 0 is the model. The per-item call
                // sees lines[1], and afterwards list.Current is back to lines[0].
                Assert.Equal("Ink", ((BindableObject<string>)perItem(lines[1]).Bindables[1]).Value);
                Assert.Equal("Ink:1", future(lines[1]));
                Assert.Same(lines[0], list.Current);
            }
            Assert.Equal(new[] { null, lines[1] }, seen);

            // Here the view's model is the list bindable itself; index 1 holds Quantity of
            // lines[0], which is 2.
            var configured = Mvc.Html(list, withBound("model", list)).ConfigureRenderer(r => r.ThenBind(l => l.Quantity));
            Assert.Equal(2, ((BindableObject<int>)configured(lines[0]).Bindables[1]).Value);
            Assert.Null(list.GetRenderer().Html);
        }

        [Fact]
        public void TemplatesAndChildActionsGetTheModelAndBindablesInTheirOwnScope()
        {
            var model = new BindableObject<Order>(order, "", null, "model", true);
            var controller = withBound("model", model);
            var context = (BindingContext)controller.HttpContext.Items["_bindablePathDictionary"];
            var engine = new RecordingViewEngine();
            // ViewEngines.Engines is process-wide, which is one reason test parallelization is
            // turned off.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(engine);

            var template = Mvc.Html(order, controller).GetRenderer().ThenBind(m => m.Customer).Template("Row", new { Title = "x" });

            Assert.Equal("Templates/Row", engine.LastName);
            // RecordingView shows that the template's model is a BindableObject and that its view
            // data holds Title from the anonymous object plus the bound Customer.
            Assert.Equal("[BindableObject`1:Title,Customer]", template.ToHtmlString());
            // Only model remains afterwards, so the template's bindables were added in a scope
            // that was popped when it finished.
            Assert.Equal(new[] { "model" }, context.Keys);

            MvcHandler child = null;
            ((FakeServer)controller.HttpContext.Server).OnExecute = handler =>
            {
                // The fake server never runs the handler, so the test pulls out the inner
                // MvcHandler by reflection to rebuild the child's context.
                child = (MvcHandler)handler.GetType().GetProperty("InnerHandler", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(handler);
                // Customer is registered in the shared context while the child action runs; the
                // assert after the call shows it gone again.
                Assert.Equal("Customer", context["Customer"].ParsedPath);
            };
            Mvc.Html(order, controller).GetRenderer().ThenBind(m => m.Customer).HasAction(true).Action("Summary");

            Assert.Equal(new[] { "model" }, context.Keys);
            var childContext = new ControllerContext(child.RequestContext, new OrdersController());
            Assert.Equal("Summary", childContext.RouteData.Values["action"]);
            // Binding in the child context is expected to return the very instances the parent
            // bound.
            Assert.Same(order, FormJsonBinderTests.Bind(childContext, new FormJsonAttribute { IsModel = true }, "model", typeof(Order)));
            Assert.Same(order.Customer, FormJsonBinderTests.Bind(childContext, new FormJsonAttribute { Key = "customer" }, "customer", typeof(Customer)));
        }
    }
}
