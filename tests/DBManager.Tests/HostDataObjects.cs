using System;

using Drarivan.C.DataObject;

namespace Shop.C.DataObject
{
    /// <summary>
    /// The host program's data object of the test table Products. DBManager finds a product's
    /// data objects by name in the host's assembly, Drarivan.Shop.C: Host maps that name to the
    /// test assembly.
    /// </summary>
    public class Products : Base
    {
        public Products() : base("Products") { }
    }
}
