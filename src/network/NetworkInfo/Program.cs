/*
 * Runs the network collector into the XML path given first and returns its exit code; no argument
 * returns 1.
 */
using System;

namespace tallaLix
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: NetworkInfo <output.xml>");
                return 1;
            }
            return NetworkInfoCollector.Execute(args[0]);
        }
    }
}
