using System;
using OngoIntegration;

namespace OngoIntegration.Example
{
    // The point-of-sale program's part: hand the transaction JSON to the library and print its answer.
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needs one argument, the transaction JSON; without it args[0] throws.
            Console.WriteLine(new OngoIntegrationClass().PerformTransaction(args[0]));
        }
    }
}
