/*
 * Declares the greeting service contract that ServiceFactory callers resolve by interface.
 */
namespace Demo.ServiceInterface
{
    public interface IGreeter
    {
        string Greet(string name);
    }
}
