/*
 * Contract for looking up an object by its string name.
 */
namespace Evretix.Core
{
    public interface IModule
    {
        object Get(string name);
    }
}
