using System;
using AnaProt_Client;

namespace AnaProtExample
{
    // Example: a product's start with the AnaProt licence check. Init ends the process when the licence is refused.
    public static class Program
    {
        const ushort ProductCode = 4711;

        public static void Main()
        {
            Console.WriteLine("Machine id: " + AnaProt.GetMachineID());
            Console.WriteLine("Product key: " + AnaProt.GetProductKey());
            Console.WriteLine("Demo: " + AnaProt.IsDemo());

            AnaProt.Init(ProductCode);

            Console.WriteLine("Licence accepted: the product runs");
            AnaProt.Done();
        }
    }
}
