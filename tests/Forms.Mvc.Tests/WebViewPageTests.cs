/*
 * Verifies how the Razor WebViewPage<T> base resolves Model from a plain model, a bindable wrapper
 * taken from the request, or posted JSON. It also checks that ViewBag falls back to the "#" entry
 * and that _ writes markup into the page writer. render builds a page whose view data holds a
 * Title and one model error on "Number". It can optionally store a BindingContext under
 * "_bindablePathDictionary" that maps "model" to a wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Mvc.Razor;
using Xunit;

namespace Forms.Mvc.Tests
{
    public class WebViewPageTests
    {
        public class Page<T> : Razor.WebViewPage<T>
        {
            /// <summary>
            /// Execute is empty because the tests touch only the model, view data and writer.
            /// </summary>
            public override void Execute() { }
        }

        private static readonly Order order = new Order { Number = 7 };

        private static Page<T> render<T>(object model, IBindable bound = null)
        {
            var controller = Mvc.Controller();
            // Bindable pages read their model from this entry rather than from the view data.
            if (bound != null)
                controller.HttpContext.Items["_bindablePathDictionary"] = new BindingContext { { "model", bound } };
            var page = new Page<T> { Context = controller.HttpContext };
            var viewData = new ViewDataDictionary(model) { { "Title", "Orders" } };
            viewData.ModelState.AddModelError("Number", "A number is needed");
            ((System.Web.Mvc.WebViewPage)page).ViewData = viewData;
            return page;
        }

        [Fact]
        public void APlainPageGetsTheValueOfABindableModel()
        {
            // A page typed on Order unwraps the wrapper's Value.
            var page = render<Order>(new BindableObject<Order>(order, "", null, "model", true));

            Assert.Same(order, page.Model);
            Assert.Equal("Orders", page.ViewBag.Title);
        }

        [Fact]
        public void ABindablePageGetsTheRequestsModelBindable()
        {
            var bound = new BindableObject<Order>(order, "order", null, "order", true);
            var lines = new BindableList<Line>(new[] { new Line() }, "order.Lines", null, "Lines", true);

            // A page typed on a wrapper takes the instance from the context and ignores the view
            // data model.
            Assert.Same(bound, render<BindableObject<Order>>(new Order(), bound).Model);
            Assert.Same(lines, render<BindableList<Line>>(null, lines).Model);
            Assert.Equal("Orders", render<BindableList<Line>>(null, lines).ViewBag.Title);
            // With no context entry, a bindable page throws.
            var missing = Assert.Throws<Exception>(() => render<BindableObject<Order>>(order));
            Assert.Equal("There is no entry for the bindable dictionary", missing.Message);
        }

        [Fact]
        public void PagesGivenANewViewDataKeepTheControllersModelErrors()
        {
            var bound = new BindableObject<Order>(order, "", null, "model", true);

            // The controller's model error survives whichever way the model was resolved.
            Assert.Equal("A number is needed", render<Order>(bound).ViewData.ModelState["Number"].Errors[0].ErrorMessage);
            Assert.Equal("A number is needed", render<BindableObject<Order>>(order, bound).ViewData.ModelState["Number"].Errors[0].ErrorMessage);
        }

        [Fact]
        public void APostedJsonModelIsConvertedToThePageModel()
        {
            // Posted JSON is converted to Order, while an array cannot become an Order and throws.
            Assert.Equal(7, render<Order>(new DynamicJsonObject("{\"Number\":7}", "", "model", true)).Model.Number);
            Assert.Throws<Exception>(() => render<Order>(new DynamicJsonObject("[1]", "", "model", true)));
        }

        [Fact]
        public void ViewBagFallsBackToTheWholeModelEntry()
        {
            var page = render<Order>(order);
            page.ViewData["#"] = "whole";

            // A member missing from ViewBag returns ViewData["#"], and setting a member writes
            // straight into ViewData.
            Assert.Equal("whole", page.ViewBag.Missing);
            page.ViewBag.Set = 1;
            Assert.Equal(1, page.ViewData["Set"]);
        }

        [Fact]
        public void UnderscoreWritesTheMarkupIntoThePage()
        {
            var page = render<Order>(order);
            var writer = new StringWriter();
            page.ViewContext = new ViewContext { Writer = writer };

            // _ passes the model to the function and writes the returned markup to
            // ViewContext.Writer.
            page._(m => new HtmlString("<b>" + m.Number + "</b>"));

            Assert.Equal("<b>7</b>", writer.ToString());
        }
    }
}
