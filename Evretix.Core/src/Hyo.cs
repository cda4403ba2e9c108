/*
 * Models an item with its own module, a description and amount cell pair, and an ordered list of
 * lines, each of which may refer to another item. Formula names are looked up in a builtin table
 * first and otherwise in the document's module. @TA exposes TotalAmount, which Evaluate computes
 * by validating each line's item and summing the line amounts. Line ids come from a per-item
 * counter changed through Modify, and line order is kept across moves and merges.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evretix.Core
{
    public class Hyo : Item, IModule
    {
        public readonly Module Module;

        public readonly OverridableCell Description;
        public readonly OverridableCell? Amount;

        private static readonly IReadOnlyDictionary<string, Func<Hyo, object?>> builtins = new Dictionary<string, Func<Hyo, object?>>
        {
            ["@MD"] = x => x.Description.Master.Value,
            ["@D"] = x => x.Description.Used.Value,
            ["@MA"] = x => x.Amount!.Master.Value,
            ["@A"] = x => x.Amount!.Used.Value,
            ["@TA"] = x => x.TotalAmount,
            ["金額集計"] = x => new Func<IReadOnlyList<object?>, object?>(xs =>
            {
                if (xs.Count != 1)
                    throw new ArgumentException();

                // Takes one regex pattern and sums the used amounts of the lines whose used
                // description matches it; each description must be a string and each amount a
                // decimal for the casts to succeed.
                return x.Lines.Where(c => Regex.IsMatch((string)c.Description.Used.Value!, (string)xs[0]!)).Sum(e => (decimal)e.Amount!.Used.Value!);
            })
        };

        protected virtual object? GetBuiltin(string name) => builtins.TryGetValue(name, out var value) ? value(this) : Document.Module.Get(name);

        object? IModule.Get(string name) => GetBuiltin(name);

        internal readonly List<Line> lines = new List<Line>();

        private int lastLineID;

        private int NextLineID()
        {
            // The counter change is recorded like any other, so reverting it restores the previous
            // counter; the first id handed out is 1.
            Modify(x => lastLineID = x, lastLineID, lastLineID + 1);

            return lastLineID;
        }

        public Hyo(Sekkeisho document) : base(document)
        {
            Module = new Module(Document, this);

            Module.Modified += OnModified;
            Module.Invalidated += Invalidate;

            Description = new OverridableCell(this, Module, "", null, true);
            Amount = new OverridableCell(this, Module, "@TA", null);
        }

        private Hyo(Sekkeisho document, ref MessagePackReader reader, Action<Action> queue, int declaredCount) : base(document, ref reader)
        {
            Module = new Module(Document, this, ref reader);

            Module.Modified += OnModified;
            Module.Invalidated += Invalidate;

            Description = new OverridableCell(this, Module, ref reader, true);
            Amount = new OverridableCell(this, Module, ref reader);

            var count = reader.ReadArrayHeader();

            for (var i = 0; i < count; i++)
                lines.Add(new Line(this, ref reader, queue));

            // The last line ID is not stored; new lines continue after the highest loaded one.
            lastLineID = lines.Count > 0 ? lines.Max(x => x.id) : 0;
        }

        internal Hyo(Sekkeisho document, ref MessagePackReader reader, Action<Action> queue) : this(document, ref reader, queue, reader.ReadArrayHeader()) { }

        internal override void Dump(ref MessagePackWriter writer)
        {
            // Seven elements: the Item array, the module, two sources each for Description and
            // Amount, and the line array.
            writer.WriteArrayHeader(7);

            base.Dump(ref writer);

            Module.Dump(ref writer);

            Description.Dump(ref writer);
            Amount!.Dump(ref writer);

            writer.WriteArrayHeader(lines.Count);

            foreach (var x in lines)
                x.Dump(ref writer);
        }

        internal override void Remove()
        {
            // Iterates a copy because each Line.Remove takes the line out of this list.
            foreach (var x in lines.ToArray())
                x.Remove();

            base.Remove();
        }

        public IReadOnlyList<Line> Lines => lines;

        public Line AddLine(int index)
        {
            var line = new Line(this, 0, NextLineID());

            // The index is clamped to the end, and a new line has master id 0, which Merge never
            // matches.
            Utilities.Insert(Document, lines, Math.Min(index, lines.Count), line);

            Invalidate();
            OnModified();

            return line;
        }

        public void MoveLine(Line line, int index)
        {
            // CanMoveInto walks up from this item through the lines referring to it and their
            // parents; meeting the moving line would place it inside the item it refers to.
            if (!line.CanMoveInto(this))
                throw new InvalidOperationException("causes circulation.");

            var parent = line.Parent;
            var oldIndex = parent.lines.IndexOf(line);

            if (parent == this)
            {
                // Removing first shifts later positions down: in [a, b, c], moving a to index 2
                // becomes index 1 and gives [b, a, c].
                if (index > oldIndex)
                    index--;

                if (index == oldIndex)
                    return;

                Utilities.RemoveAt(Document, parent.lines, oldIndex);
            }
            else
            {
                Utilities.RemoveAt(Document, parent.lines, oldIndex);
                // Ids come from each parent's own counter, so the moved line takes a fresh id here
                // and drops its master link in one recorded change.
                Utilities.Modify(Document, x => (line.Parent, line.MasterID, line.id) = x, (parent, line.MasterID, line.id), (this, 0, NextLineID()));

                parent.Invalidate();
                parent.OnModified();
            }

            Utilities.Insert(Document, lines, index, line);

            Invalidate();
            OnModified();
        }

        public object? TotalAmount { get; private set; }

        public override void Merge(Item other)
        {
            var otherHyo = (Hyo)other;

            Module.Merge(otherHyo.Module);

            Description.Master.Source = otherHyo.Description.Used.Source;
            Amount!.Master.Source = otherHyo.Amount!.Used.Source;

            // Local lines with a master id are keyed by it, and lines with id 0 are left alone;
            // duplicate master ids make ToDictionary throw.
            var ids = lines.Where(x => x.MasterID > 0).ToDictionary(x => x.MasterID);

            var i = 0;

            // A matched local line stays where it is and moves the insert cursor just after
            // itself; an unmatched other line gets a new line at the cursor. Local [p(1), q(0),
            // r(2)] merged with other ids [1, 3, 2] becomes [p, new(3), q, r].
            foreach (var y in otherHyo.lines)
            {
                if (ids.TryGetValue(y.id, out var x))
                {
                    ids.Remove(y.id);
                    i = lines.IndexOf(x) + 1;
                }
                else
                    Utilities.Insert(Document, lines, i++, x = new Line(this, y.id, NextLineID()));

                x.Merge(y);
            }

            // Local lines whose master no longer exists in the other item are removed.
            foreach (var x in ids.Values)
                x.Remove();

            Invalidate();
            OnModified();
        }

        protected override void Reset()
        {
            Module.Reset();

            Description.Reset();
            Amount!.Reset();
            foreach (var x in lines)
                x.Reset();
        }

        protected override void Evaluate()
        {
            // Referenced items are brought up to date before their values are read through the
            // line cells.
            foreach (var x in lines)
                x.Item?.Validate();

            var v = Utilities.Catch(() => lines.Sum(x =>
            {
                var v = x.Amount.Used.Value;

                // A line without an amount counts as 0.
                return v == null ? 0m : Utilities.As<decimal>(v);
            }));

            // Only a changed total is recorded, so an unchanged evaluation leaves no modification
            // behind.
            if (!Equals(v, TotalAmount))
                Modify(x => TotalAmount = x, TotalAmount, v);
        }
    }
}
