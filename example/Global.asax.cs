/*
 * Registers the one route, {controller}/{action}, so a bare path falls through to Orders/Index.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Example
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Orders", action = "Index" });
        }
    }
}
