/*
 * Serves an order-entry page and takes its postback. Index hands the view a sample order with two
 * lines. Save receives the whole order through FormJson marked as the model, receives the customer
 * separately under the "customer" key, and shows the order again. Summary can only run as a child
 * action inside another view and binds the same two values.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Example.Models;
using Forms.FormBinders;
using Forms.Mvc.ModelBinders;

namespace Example.Controllers
{
    public class OrdersController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Title = "New order";
            return View(new Order
            {
                Number = 7,
                Customer = new Customer { Name = "Ada" },
                Lines = new List<Line> { new Line { Product = "Pen", Quantity = 2 }, new Line { Product = "Ink", Quantity = 1 } }
            });
        }

        [HttpPost]
        public ActionResult Save([FormJson(IsModel = true)] Order model, [FormJson(Key = "customer")] BindableObject<Customer> customer)
        {
            ViewBag.Title = "Saved order " + model.Number;
            return View(model);
        }

        [ChildActionOnly]
        public ActionResult Summary([FormJson(IsModel = true)] Order model, [FormJson(Key = "customer")] Customer customer)
        {
            ViewBag.Customer = customer.Name;
            return PartialView(model);
        }
    }
}
