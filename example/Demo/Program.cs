/*
 * Echoes a greeting for each line read from standard input until end of input, getting the
 * IGreeter implementation from ServiceFactory.
 */
using System;
using Demo.ServiceInterface;
using VALRELIO.Services.AccessGate.ESB;

namespace Demo
{
    class Program
    {
        static void Main()
        {
            string name;
            while ((name = Console.ReadLine()) != null)
            {
                Console.WriteLine(ServiceFactory<IGreeter>.CreateInstance().Greet(name));
            }
        }
    }
}
