/*
 * Contract for anything that yields an object when evaluated against a module and scope.
 */
namespace Evretix.Core
{
    public interface IExpression
    {
        object Evaluate(IModule module, Scope scope);
    }
}
