/*
 * Extends Hyo with a unit-quantity cell whose default source is "1" and exposes it to formulas as
 * @UQ. It also replaces the default Amount master with the total divided by that quantity.
 * Serialization wraps the whole Hyo array plus the two unit-quantity sources in an outer
 * three-element array, and the reading constructor consumes them in the same order.
 */
using MessagePack;
using System;

namespace Evretix.Core
{
    public class Daika : Hyo
    {
        public readonly OverridableCell UnitQuantity;

        protected override object? GetBuiltin(string name) => name switch
        {
            "@UQ" => UnitQuantity.Used.Value,
            _ => base.GetBuiltin(name)
        };

        protected override void Reset()
        {
            base.Reset();

            UnitQuantity.Reset();
        }

        public Daika(Sekkeisho document) : base(document)
        {
            UnitQuantity = new OverridableCell(this, Module, "1", null);

            Amount!.Master.Source = "@TA / @UQ";
        }

        private Daika(Sekkeisho document, ref MessagePackReader reader, Action<Action> queue, int declaredCount) : base(document, ref reader, queue)
        {
            UnitQuantity = new OverridableCell(this, Module, ref reader);
        }

        internal Daika(Sekkeisho document, ref MessagePackReader reader, Action<Action> queue) : this(document, ref reader, queue, reader.ReadArrayHeader()) { }

        internal override void Dump(ref MessagePackWriter writer)
        {
            writer.WriteArrayHeader(3);

            base.Dump(ref writer);

            UnitQuantity.Dump(ref writer);
        }

        public override void Merge(Item other)
        {
            base.Merge(other);

            // Takes the other item's effective source, its custom one when set, as this master.
            UnitQuantity.Master.Source = ((Daika)other).UnitQuantity.Used.Source;
        }
    }
}
