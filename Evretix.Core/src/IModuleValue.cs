/*
 * Contract for a value that can be reset and written out with a MessagePack writer.
 */
using MessagePack;

namespace Evretix.Core
{
    public interface IModuleValue
    {
        void Reset();

        object Value { get; }

        void Dump(ref MessagePackWriter writer);
    }
}
