/*
 * Declares the farewell service contract that ServiceFactory callers resolve by interface.
 */
namespace Demo.ServiceInterface
{
    public interface IFarewell
    {
        string Say(string name);
    }
}
