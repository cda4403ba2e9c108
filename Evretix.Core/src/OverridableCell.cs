/*
 * Pairs a master cell with an optional custom override sharing one host and module, and serializes
 * them as two consecutive strings, master first.
 */
using MessagePack;

namespace Evretix.Core
{
    public class OverridableCell
    {
        public readonly Cell Master;
        public readonly Cell Custom;

        public OverridableCell(Cell.IHost host, IModule module, string? masterSource, string? customSource, bool template = false)
        {
            Master = new Cell(host, module, masterSource, template);
            Custom = new Cell(host, module, customSource, template);
        }

        /// <summary>
        /// Reads the two strings in the order Dump writes them.
        /// </summary>
        public OverridableCell(Cell.IHost host, IModule module, ref MessagePackReader reader, bool template = false)
        {
            Master = new Cell(host, module, reader.ReadString(), template);
            Custom = new Cell(host, module, reader.ReadString(), template);
        }

        public void Dump(ref MessagePackWriter writer)
        {
            writer.Write(Master.Source);
            writer.Write(Custom.Source);
        }

        /// <summary>
        /// Custom wins whenever its source is non-null, even an empty string; otherwise Master is
        /// used.
        /// </summary>
        public Cell Used => Custom ? Custom : Master;

        public void Reset()
        {
            Master.Reset();
            Custom.Reset();
        }
    }
}
