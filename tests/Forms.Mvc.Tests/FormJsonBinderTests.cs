/*
 * Checks how FormJsonAttribute binders turn JSON posted in "_view."-prefixed form fields into
 * action parameters, and how each bound wrapper is recorded in the per-request BindingContext.
 * Posted builds those fields, Bind runs one attribute's binder for one parameter, and context
 * reads the dictionary that the binders fill. Several Bind calls against one controller share that
 * request, so the final dictionary holds every parameter bound so far. Other tests cover JSON that
 * fails to convert, date formats, a set parameter bound through the real action invoker, and child
 * actions that take wrappers from route values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Mvc.ModelBinders;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class FormJsonBinderTests
    {
        /// <summary>
        /// Reads the arguments in groups of three: key, JSON value and full path. Each key gets the
        /// JSON under "_view.key", the path wrapped in double quotes under ".fullpath", and
        /// ".visible", which is "false" only for "customer". For example ("tags", "[\"a\"]",
        /// "Tags") gives _view.tags.fullpath = "\"Tags\"" and _view.tags.visible = "true".
        /// </summary>
        public static NameValueCollection Posted(params string[] keyJsonPath)
        {
            var form = new NameValueCollection();
            for (var i = 0; i < keyJsonPath.Length; i += 3)
            {
                form["_view." + keyJsonPath[i]] = keyJsonPath[i + 1];
                form["_view." + keyJsonPath[i] + ".fullpath"] = "\"" + keyJsonPath[i + 2] + "\"";
                form["_view." + keyJsonPath[i] + ".visible"] = keyJsonPath[i] == "customer" ? "false" : "true";
            }
            return form;
        }

        /// <summary>
        /// Only the model name and the type metadata are set on the binding context, so anything
        /// else the binder reads must come through controllerContext.
        /// </summary>
        public static object Bind(ControllerContext controllerContext, FormJsonAttribute attribute, string parameterName, Type type)
        {
            var bindingContext = new ModelBindingContext
            {
                ModelName = parameterName,
                ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, type)
            };
            return attribute.GetBinder().BindModel(controllerContext, bindingContext);
        }

        /// <summary>
        /// After any Bind call this is a dictionary, possibly empty, keyed as the binders choose.
        /// </summary>
        private static BindingContext context(ControllerContext controllerContext)
        {
            return (BindingContext)controllerContext.HttpContext.Items["_bindablePathDictionary"];
        }

        [Fact]
        public void PostedFieldsBindEachParameterShapeAndRegisterIt()
        {
            // "model" has an empty path and "customer" is posted as not visible. "note" is posted
            // but never bound, so it should show up among the unused fields.
            var controller = Mvc.Controller(Posted(
                "model", "{\"Number\":7}", "",
                "customer", "{\"Name\":\"Ada\"}", "Customer",
                "lines", "[{\"Product\":\"Pen\",\"Quantity\":2}]", "Lines",
                "tags", "[\"a\",\"b\"]", "Tags",
                "note", "\"hello\"", "Note"));

            // IsModel reads the "model" field, so the parameter name "order" is not used as the
            // key.
            var model = (Order)Bind(controller, new FormJsonAttribute { IsModel = true }, "order", typeof(Order));
            var customer = (BindableObject<Customer>)Bind(controller, new FormJsonAttribute { Key = "customer" }, "customer", typeof(BindableObject<Customer>));
            var lines = (List<Line>)Bind(controller, new FormJsonAttribute { Key = "lines" }, "lines", typeof(List<Line>));
            var tags = (BindableList<string>)Bind(controller, new FormJsonAttribute { Key = "tags" }, "tags", typeof(BindableList<string>));

            Assert.Equal(7, model.Number);
            Assert.Equal("Ada", customer.Value.Name);
            // ParsedPath is the fullpath value without its quotes, and IsVisible comes from the
            // "false" visible field.
            Assert.Equal("Customer", customer.ParsedPath);
            Assert.False(customer.IsVisible);
            Assert.Equal("Pen", Assert.Single(lines).Product);
            Assert.Equal(new[] { "a", "b" }, tags);
            Assert.Equal("Tags", tags.ParsedPath);

            // The model is kept as BindableObject<Order> even though the parameter got a plain
            // Order, and List<Line> is kept as BindableList<Line>. Customer is registered under
            // its path "Customer", while lines and tags stay under their keys.
            var bound = context(controller);
            Assert.Equal(7, ((BindableObject<Order>)bound["model"]).Value.Number);
            Assert.Same(customer, bound["Customer"]);
            Assert.Equal("Lines", ((BindableList<Line>)bound["lines"]).ParsedPath);
            Assert.Same(tags, bound["tags"]);

            // Fields that no parameter consumed stay in this dictionary, keyed by their path, as
            // DynamicJsonObject values.
            var unused = (IDictionary<string, DynamicJsonObject>)controller.HttpContext.Items["_unusedBindabBin"];
            Assert.Equal(new[] { "Note" }, unused.Keys);
            Assert.Equal("hello", (string)(dynamic)unused["Note"]);
        }

        [Fact]
        public void TheWholeModelAndANamedParameterUseTheirOwnKeys()
        {
            // "#" is the field that IsWholeModel reads.
            var controller = Mvc.Controller(Posted("#", "{\"Number\":1}", "", "lines", "[]", "Lines"));

            var whole = Bind(controller, new FormJsonAttribute { IsWholeModel = true }, "order", typeof(Order));
            // With no Key, the parameter name "lines" is used, and an IEnumerable<Line> parameter
            // receives a BindableList<Line>.
            var lines = Bind(controller, new FormJsonAttribute(), "lines", typeof(IEnumerable<Line>));

            Assert.Equal(1, ((Order)whole).Number);
            Assert.IsType<BindableList<Line>>(lines);
            Assert.Same(lines, context(controller)["lines"]);
            Assert.True(context(controller).ContainsKey("#"));
        }

        [Fact]
        public void JsonThatDoesNotConvertGivesNullAndRegistersNothing()
        {
            // An object is posted where a list is expected.
            var controller = Mvc.Controller(Posted("lines", "{\"not\":\"a list\"}", "Lines"));

            Assert.Null(Bind(controller, new FormJsonAttribute { Key = "lines" }, "lines", typeof(List<Line>)));
            // The dictionary exists but stays empty when the conversion fails.
            Assert.Empty(context(controller));
        }

        [Fact]
        public void DatesInTheListedFormatsAndNullOrBlankValuesConvert()
        {
            // A null Number is accepted, and the date is given in day/month/year form.
            var controller = Mvc.Controller(Posted("model", "{\"Number\":null,\"Date\":\"25/12/2020\"}", ""));

            var order = (Order)Bind(controller, new FormJsonAttribute { IsModel = true }, "model", typeof(Order));

            // The parsed date is midnight with Kind set to Utc rather than Local or Unspecified.
            Assert.Equal(new DateTime(2020, 12, 25, 0, 0, 0, DateTimeKind.Utc), order.Date);
            Assert.Equal(DateTimeKind.Utc, order.Date.Kind);
            // An empty date string leaves default(DateTime) instead of failing.
            var blank = Mvc.Controller(Posted("model", "{\"Number\":3,\"Date\":\"\"}", ""));
            Assert.Equal(default(DateTime), ((Order)Bind(blank, new FormJsonAttribute { IsModel = true }, "model", typeof(Order))).Date);
            // A second listed format keeps the time of day, 13:30, also as UTC.
            var afternoon = Mvc.Controller(Posted("model", "{\"Date\":\"2020-12-25 13:30:00\"}", ""));
            Assert.Equal(new DateTime(2020, 12, 25, 13, 30, 0, DateTimeKind.Utc), ((Order)Bind(afternoon, new FormJsonAttribute { IsModel = true }, "model", typeof(Order))).Date);
            // JSON null for an int parameter gives 0.
            Assert.Equal(0, (int)Bind(Mvc.Controller(Posted("count", "null", "Count")), new FormJsonAttribute(), "count", typeof(int)));
        }

        /// <summary>
        /// The action stores the bound set so the test can inspect it after the invoker has run.
        /// </summary>
        public class SetsController : Controller
        {
            public ISet<string> Tags;
            public ActionResult Sets([FormJson] ISet<string> tags) { Tags = tags; return null; }
        }

        [Fact]
        public void ASetParameterTakesThePostedItemsThroughTheActionInvoker()
        {
            var posted = Mvc.Controller(Posted("tags", "[\"red\",\"blue\"]", "Tags"));
            var controller = new SetsController { ValidateRequest = false, ValueProvider = new RouteDataValueProvider(posted) };
            // The controller context uses the posted request's HttpContext, so the binder sees the
            // "_view." fields.
            controller.ControllerContext = new ControllerContext(posted.HttpContext, posted.RouteData, controller);

            Assert.True(new ControllerActionInvoker().InvokeAction(controller.ControllerContext, "Sets"));
            Assert.Equal(new[] { "red", "blue" }, controller.Tags);
            // Add returns false for "red", which shows the parameter is a real set that rejects
            // duplicates.
            Assert.False(controller.Tags.Add("red"));
            Assert.True(controller.Tags.Add("green"));
            Assert.Equal(3, controller.Tags.Count);
        }

        [Fact]
        public void AChildActionTakesTheWrapperFromItsRouteValues()
        {
            // A child action has no posted form, so the wrapper is placed in route values under
            // its path.
            var controller = Mvc.Controller(isChildAction: true);
            var customer = new BindableObject<Customer>(new Customer { Name = "Ada" }, "Customer", null, "Customer", true);
            controller.RouteData.Values["Customer"] = customer;

            // Key "customer" finds the value stored under "Customer" because RouteValueDictionary
            // ignores case, and a wrapper parameter gets the same instance.
            Assert.Same(customer, Bind(controller, new FormJsonAttribute { Key = "customer" }, "c", typeof(BindableObject<Customer>)));
            // A plain Customer parameter gets the wrapper's Value.
            Assert.Same(customer.Value, Bind(controller, new FormJsonAttribute(), "customer", typeof(Customer)));
            // Nothing is stored under "model", so the result is null.
            Assert.Null(Bind(controller, new FormJsonAttribute { IsModel = true }, "model", typeof(Order)));
        }
    }
}
