/*
 * Checks how views find bindables. A controller context is given a registered model and customer,
 * an unused posted value for order.Lines and a view-data entry for Number, and each lookup is
 * expected to land on the right source. Selectors may take the view model as a parameter, capture
 * a variable, or run over the items of a list model.
 */
using System;
using System.Collections.Generic;
using Forms.FormBinders;
using Forms.Mvc.Helpers;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class BindableLookupTests
    {
        private static readonly Order order = new Order { Number = 7, Customer = new Customer { Name = "Ada" } };

        private static readonly BindableObject<Order> model = new BindableObject<Order>(order, "order", null, "order", true);
        private static readonly BindableObject<Customer> customer = new BindableObject<Customer>(order.Customer, "order.Customer", null, "Customer", true);
        private static readonly BindableObject<int> number = new BindableObject<int>(7, "order.Number", null, "Number", true);

        private static System.Web.Mvc.HtmlHelper<T> view<T>(T viewModel, IBindable bound)
        {
            var controller = Mvc.Controller();
            // Both names go into the constructor's outermost scope. _bindablePathDictionary and
            // _unusedBindabBin are the request item keys under which the helpers are expected to
            // find them.
            controller.HttpContext.Items["_bindablePathDictionary"] = new BindingContext { { "model", bound }, { "Customer", customer } };
            // The final argument false is why the lines bindable is expected to report IsVisible
            // false.
            controller.HttpContext.Items["_unusedBindabBin"] = new Dictionary<string, DynamicJsonObject>
            {
                { "order.Lines", new DynamicJsonObject("[{\"Product\":\"Pen\"}]", "order.Lines", "Lines", false) }
            };
            var html = Mvc.Html(viewModel, controller);
            // The upper-case key still matches m => m.Number because ViewDataDictionary compares
            // keys without regard to case.
            html.ViewData["NUMBER"] = number;
            return html;
        }

        [Fact]
        public void LookupsTryTheRegisteredNameThenUnusedPostedValuesThenViewData()
        {
            var html = view(order, model);

            Assert.Same(model, html.GetBindableForModel());
            Assert.Same(customer, html.GetBindableFor(m => m.Customer));
            var lines = html.GetBindableFor(m => m.Lines);
            Assert.Equal("Pen", Assert.Single(lines).Product);
            Assert.Equal("order.Lines", lines.ParsedPath);
            Assert.False(lines.IsVisible);
            Assert.Same(number, html.GetBindableFor(m => m.Number));
            // With no source holding Date, the lookup is expected to throw NullReferenceException
            // with the member name as its message.
            Assert.Equal("Date", Assert.Throws<NullReferenceException>(() => html.GetBindableFor(m => m.Date)).Message);
        }

        [Fact]
        public void UnusedPostedDatesReadAsTheBinderReadsThem()
        {
            var html = view(order, model);
            var unused = (IDictionary<string, DynamicJsonObject>)html.ViewContext.HttpContext.Items["_unusedBindabBin"];
            unused["order.Date"] = new DynamicJsonObject("\"01/05/2026\"", "order.Date", "Date", true);

            // The posted text is expected to be read day before month, and as UTC.
            Assert.Equal(new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc), html.GetBindableFor(m => m.Date).Value);
        }

        [Fact]
        public void ParameterlessSelectorsAndListViewsFindTheSameBindables()
        {
            var html = view(order, model);

            Assert.Same(customer, html.GetBindableFor(() => order.Customer));
            Assert.Equal("order.Lines", html.GetBindableFor(() => order.Lines).ParsedPath);
            Assert.Equal(customer.OnChangeEvent, html.GetExpectedChangeEventFor(() => order.Customer));
            Assert.Equal(model.OnChangeEvent, html.GetExpectedChangeEventForModel());
            IReadOnlyList<string> tags = null;
            html.ViewDataContainer.ViewData["Tags"] = new BindableList<string>(new[] { "red" }, "Tags", null, "Tags", true);
            Assert.Same(html.ViewDataContainer.ViewData["Tags"], html.GetBindableFor(() => tags));
            // A fresh view lacks the Tags view data, so the message carries the captured
            // variable's name, tags.
            Assert.Equal("tags", Assert.Throws<NullReferenceException>(() => view(order, model).GetBindableFor(() => tags)).Message);
            Assert.NotEqual(model.OnChangeEvent, customer.OnChangeEvent);

            var orders = new List<Order> { order };
            // With a list model, item selectors resolve against the same registered names as on a
            // single order.
            var listHtml = view(orders, new BindableList<Order>(orders, "order", null, "orders", true));
            Assert.Same(customer, listHtml.GetBindableFor(o => o.Customer));
            Assert.Equal("order.Lines", listHtml.GetBindableFor(o => o.Lines).ParsedPath);
        }
    }
}
