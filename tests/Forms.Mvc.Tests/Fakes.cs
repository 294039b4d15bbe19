/*
 * Fakes just enough of ASP.NET MVC to run helpers and binders in tests: a context with an items
 * table, a posted form, a server that hands over child handlers, and a view engine that records
 * partial names. Mvc.Controller builds controller contexts routed to Orders/Index, and Mvc.Html
 * wraps a model in an HtmlHelper over such a context. Tests that need to place state in the
 * request items build the controller context first and pass it to Html.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Forms.Mvc.Tests
{
    public class Customer { public string Name { get; set; } }
    public class Line { public string Product { get; set; } public int Quantity { get; set; } }
    public class Address { public string Street { get; set; } public string City { get; set; } }
    public class Order
    {
        public int Number { get; set; }
        public Customer Customer { get; set; }
        public List<Line> Lines { get; set; }
        public Address[] Addresses { get; set; }
        /// <summary>
        /// No lookup test registers a bindable for Date, which is how those tests reach the
        /// not-found path.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public class FakeRequest : HttpRequestBase
    {
        private readonly NameValueCollection _form;
        public FakeRequest(NameValueCollection form) { _form = form; }
        public override NameValueCollection Form { get { return _form; } }
        /// <summary>
        /// These two paths give MVC an application rooted at /, so generated URLs come out as
        /// /Orders/Save.
        /// </summary>
        public override string ApplicationPath { get { return "/"; } }
        public override string AppRelativeCurrentExecutionFilePath { get { return "~/"; } }
        public override string PathInfo { get { return string.Empty; } }
        public override RequestContext RequestContext { get; set; }
    }

    public class FakeResponse : HttpResponseBase
    {
        /// <summary>
        /// Returning paths unchanged keeps generated action URLs exactly as routed.
        /// </summary>
        public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
    }

    /// <summary>Runs child actions no further than handing over their handler.</summary>
    public class FakeServer : HttpServerUtilityBase
    {
        public Action<IHttpHandler> OnExecute;
        /// <summary>
        /// OnExecute must be set before any child action runs, or invoking the null delegate throws
        /// NullReferenceException.
        /// </summary>
        public override void Execute(IHttpHandler handler, TextWriter writer, bool preserveForm) { OnExecute(handler); }
    }

    public class FakeHttpContext : HttpContextBase
    {
        private readonly IDictionary _items = new Hashtable();
        private readonly HttpRequestBase _request;
        private readonly HttpResponseBase _response = new FakeResponse();
        private readonly FakeServer _server = new FakeServer();
        /// <summary>
        /// A null form becomes an empty collection, so Request.Form is never null.
        /// </summary>
        public FakeHttpContext(NameValueCollection form) { _request = new FakeRequest(form ?? new NameValueCollection()); }
        public override IDictionary Items { get { return _items; } }
        public override HttpRequestBase Request { get { return _request; } }
        public override HttpResponseBase Response { get { return _response; } }
        public override HttpServerUtilityBase Server { get { return _server; } }
        public override object GetService(Type serviceType) { return null; }
        public override System.Security.Principal.IPrincipal User { get; set; }
    }

    public class OrdersController : Controller { }

    /// <summary>A view that writes what it was given, so a test can read its model and view data.</summary>
    public class RecordingView : IView
    {
        public void Render(ViewContext viewContext, TextWriter writer)
        {
            // Needs a non-null model. The output lists the model's type name and the view data
            // keys, for example [BindableObject`1:Title,Customer].
            writer.Write("[" + viewContext.ViewData.Model.GetType().Name + ":" + string.Join(",", viewContext.ViewData.Keys) + "]");
        }
    }

    public class RecordingViewEngine : IViewEngine
    {
        public string LastName;
        public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            // Every partial lookup succeeds and records the requested name; full views throw
            // NotSupportedException.
            LastName = partialViewName;
            return new ViewEngineResult(new RecordingView(), this);
        }
        public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache) { throw new NotSupportedException(); }
        public void ReleaseView(ControllerContext controllerContext, IView view) { }
    }

    public static class Mvc
    {
        public static RouteCollection Routes()
        {
            var routes = new RouteCollection();
            routes.MapRoute("Default", "{controller}/{action}", new { controller = "Orders", action = "Index" });
            return routes;
        }

        public static ControllerContext Controller(NameValueCollection form = null, bool isChildAction = false)
        {
            var httpContext = new FakeHttpContext(form);
            // A fresh route table is built on each call, so contexts share no route state.
            var routeData = new RouteData(Routes()[0], new MvcRouteHandler());
            routeData.Values["controller"] = "Orders";
            routeData.Values["action"] = "Index";
            if (isChildAction)
                routeData.DataTokens["ParentActionViewContext"] = new ViewContext();
            // Set so that code reading Request.RequestContext sees the same route data as the
            // controller context.
            httpContext.Request.RequestContext = new RequestContext(httpContext, routeData);
            var controller = new OrdersController();
            controller.ControllerContext = new ControllerContext(httpContext, routeData, controller);
            return controller.ControllerContext;
        }

        /// <summary>An HtmlHelper as a view over the model gets it, writing to the given writer.</summary>
        public static HtmlHelper<T> Html<T>(T model, ControllerContext controllerContext = null, TextWriter writer = null)
        {
            controllerContext = controllerContext ?? Controller();
            var viewData = new ViewDataDictionary<T>(model);
            // Output goes to the given writer or to a throwaway StringWriter, so a test that wants
            // the rendered form passes its own writer.
            var viewContext = new ViewContext(controllerContext, new RecordingView(), viewData, new TempDataDictionary(), writer ?? new StringWriter());
            viewContext.ClientValidationEnabled = true;
            viewContext.UnobtrusiveJavaScriptEnabled = true;
            // The ViewPage container shares the same view data, so changes a test makes through
            // ViewDataContainer.ViewData are what the lookups see.
            return new HtmlHelper<T>(viewContext, new ViewPage { ViewData = viewData }, Routes());
        }
    }
}
