/*
 * Represents one row of a Hyo: four overridable cells, an optional item reference, and a module
 * that answers formula names from its own builtins before deferring to the parent's module. By
 * default the description is a template over the item's description, the unit amount is the item's
 * amount, the quantity is empty and the amount is @U * @Q. Setting Item keeps the target's
 * referrer set current and removes an item once no line refers to it. Changes notify and
 * invalidate the parent.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evretix.Core
{
    public class Line : Entity<Sekkeisho>, IModule
    {
        internal int id;
        private Item? item;

        public readonly OverridableCell Description;
        public readonly OverridableCell UnitAmount;
        public readonly OverridableCell Quantity;
        public readonly OverridableCell Amount;

        private static readonly IReadOnlyDictionary<string, Func<Line, object?>> builtins = new Dictionary<string, Func<Line, object?>>
        {
            ["@I"] = x => x.Item,
            ["@MU"] = x => x.UnitAmount.Master.Value,
            ["@U"] = x => x.UnitAmount.Used.Value,
            ["@MQ"] = x => x.Quantity.Master.Value,
            ["@Q"] = x => x.Quantity.Used.Value,
            ["@MA"] = x => x.Amount.Master.Value,
            ["@A"] = x => x.Amount.Used.Value
        };

        public object? Get(string name) => builtins.TryGetValue(name, out var value) ? value(this) : Parent.Module.Get(name);

        protected override void OnModified() => Document.OnItemModified(Parent);

        internal void Reset()
        {
            Description.Reset();
            UnitAmount.Reset();
            Quantity.Reset();
            Amount.Reset();
        }

        internal Line(Hyo parent, int masterID, int id) : base(parent.Document)
        {
            Parent = parent;
            MasterID = masterID;
            this.id = id;

            Description = new OverridableCell(Parent, this, "{@I.@D}", null, true);
            UnitAmount = new OverridableCell(Parent, this, "@I.@A", null);
            Quantity = new OverridableCell(Parent, this, null, null);
            Amount = new OverridableCell(Parent, this, "@U * @Q", null);
        }

        internal Line(Hyo parent, ref MessagePackReader reader, Action<Action> queue) : base(parent.Document)
        {
            Parent = parent;

            reader.ReadArrayHeader();
            MasterID = reader.ReadInt32();
            id = reader.ReadInt32();

            // An item id of 0 means no item, matching Dump; otherwise the lookup in Document.items
            // and the referrer registration wait until the queued action runs.
            var x = reader.ReadInt64();

            if (x > 0)
                queue(() =>
                {
                    item = Document.items[x];
                    item.referrers.Add(this);
                });

            Description = new OverridableCell(Parent, this, ref reader, true);
            UnitAmount = new OverridableCell(Parent, this, ref reader);
            Quantity = new OverridableCell(Parent, this, ref reader);
            Amount = new OverridableCell(Parent, this, ref reader);
        }

        internal void Dump(ref MessagePackWriter writer)
        {
            // Eleven elements: master id, id, item id, and two sources for each of the four cells.
            writer.WriteArrayHeader(11);

            writer.WriteInt32(MasterID);
            writer.WriteInt32(id);
            writer.WriteInt64(item?.id ?? 0);

            Description.Dump(ref writer);
            UnitAmount.Dump(ref writer);
            Quantity.Dump(ref writer);
            Amount.Dump(ref writer);
        }

        private void Detach()
        {
            if (item == null)
                return;

            Utilities.Remove(Document, item.referrers, this);

            // An item lives only while some line refers to it, so the last detaching line removes
            // it; the item field itself is left unchanged here.
            if (item.referrers.Count <= 0)
                item.Remove();
        }

        public void Remove()
        {
            Utilities.RemoveAt(Document, Parent.lines, Parent.lines.IndexOf(this));

            Detach();
            Parent.Invalidate();
        }

        public Hyo Parent { get; internal set; }
        public int MasterID { get; internal set; }

        public Item? Item
        {
            get => item;

            set
            {
                if (value == item)
                    return;

                // The old item is detached, and possibly removed, before the field change is
                // recorded.
                Detach();
                Modify(x => item = x, item, value);

                if (item != null)
                    Utilities.Add(Document, item.referrers, this);

                Parent.Invalidate();
            }
        }

        /// <summary>
        /// True when this line appears nowhere in the chain of referrers above item, recursing
        /// through each referrer's parent.
        /// </summary>
        public bool CanMoveInto(Item item) => item.referrers.All(x => x != this && CanMoveInto(x.Parent));

        internal void Merge(Line other)
        {
            var type = other.Item?.GetType();

            // A different item type, including none, is replaced by a fresh instance built through
            // the type's public constructor taking the document; an item of the same type is kept
            // and merged.
            if (Item?.GetType() != type)
                Item = type == null ? null : (Item)Activator.CreateInstance(type, Document);

            Item?.Merge(other.Item!);

            // Master sources take the other line's effective source, so its custom overrides
            // become this line's masters while local custom sources stay.
            Description.Master.Source = other.Description.Used.Source;
            UnitAmount.Master.Source = other.UnitAmount.Used.Source;
            Quantity.Master.Source = other.Quantity.Used.Source;
            Amount.Master.Source = other.Amount.Used.Source;
        }
    }
}
