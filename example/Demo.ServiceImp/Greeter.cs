/*
 * Implements IGreeter by returning a hello sentence around the given name.
 */
using Demo.ServiceInterface;

namespace Demo.ServiceImp
{
    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            return "Hello, " + name + "!";
        }
    }
}
