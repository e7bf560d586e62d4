/*
 * Runs one order through the library in two ways, chosen by the arguments. With none, it creates
 * an order, fills each status value and switches the order to Persistent storage. With an id, it
 * only builds an Order for that id and relies on values stored under it. Both paths then print the
 * same fields, so the id printed by a first run can be passed to a second run.
 */
using System;

using BlobNet.Base;
using BlobNet.Base.Collections;
using BlobNet.Base.Enums;

namespace BlobNet.Example
{
    public enum Size
    {
        Small,
        Medium,
        Large
    }

    /// <summary>
    /// The unit of work: an order whose values are kept by the library.
    /// </summary>
    [Serializable]
    public class Order : BlobDomain
    {
        public Order(Guid entityId)
            : base(entityId)
        {
        }

        public string Customer
        {
            get { return GetStatusValue<string>("Customer"); }
            set { SetStatusValue("Customer", value); }
        }

        public Size Size
        {
            get { return GetStatusValue<Size>("Size"); }
            set { SetStatusValue("Size", value); }
        }

        public Product Product
        {
            get { return GetStatusValue<Product>("Product"); }
            set { SetStatusValue("Product", value); }
        }

        public BlobList<int> Quantities
        {
            get { return GetStatusValue<BlobList<int>>("Quantities"); }
            set { SetStatusValue("Quantities", value); }
        }
    }

    /// <summary>
    /// A part of the order; the library rebuilds it through the private constructor.
    /// </summary>
    [Serializable]
    public class Product : BlobPart
    {
        private Product()
        {
        }

        public Product(BlobDomain domain)
            : base(domain, Guid.NewGuid())
        {
        }

        public string Name
        {
            get { return GetStatusValue<string>("Name"); }
            set { SetStatusValue("Name", value); }
        }
    }

    /// <summary>
    /// Without arguments builds a new order and stores it; given an order's id, reads it back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Order order;
            if (args.Length == 0)
            {
                order = new Order(Guid.NewGuid());
                order.Customer = "Ada";
                order.Size = Size.Large;
                // The Product gets the order as its domain before it is assigned, so the part
                // belongs to the same domain that holds it.
                order.Product = new Product(order) { Name = "Tea" };
                order.Quantities = new BlobList<int>(order, new[] { 3, 1, 2 });
                // Storage is switched after every value is set. The tests show that a domain
                // filled in memory keeps its values when it is switched, so a later run with this
                // id can read them.
                order.StatusStorage = StatusStorageType.Persistent;
            }
            else
            {
                // Guid.Parse throws a FormatException if the argument is not a GUID. Nothing is
                // set on this path, so every getter below depends on values already stored under
                // this id.
                order = new Order(Guid.Parse(args[0]));
            }

            Console.WriteLine("Order {0} ({1})", order.EntityId, order.StatusStorage);
            Console.WriteLine("Customer: {0}", order.Customer);
            Console.WriteLine("Size: {0}", order.Size);
            Console.WriteLine("Product: {0}", order.Product.Name);
            // string.Join enumerates the BlobList, which prints 3, 1, 2 for an order made on the
            // first path.
            Console.WriteLine("Quantities: {0}", string.Join(", ", order.Quantities));
        }
    }
}
