/*
 * Plain data that the example controller renders and gets back: an order with its number, its
 * customer and a list of product lines with quantities.
 */
using System.Collections.Generic;

namespace Example.Models
{
    public class Order
    {
        public int Number { get; set; }
        public Customer Customer { get; set; }
        public List<Line> Lines { get; set; }
    }

    public class Customer
    {
        public string Name { get; set; }
    }

    public class Line
    {
        public string Product { get; set; }
        public int Quantity { get; set; }
    }
}
