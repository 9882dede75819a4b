/*
 * Implements IFarewell by returning a goodbye sentence around the given name.
 */
using Demo.ServiceInterface;

namespace Demo.ServiceImp
{
    public class Farewell : IFarewell
    {
        public string Say(string name)
        {
            return "Goodbye, " + name + "!";
        }
    }
}
