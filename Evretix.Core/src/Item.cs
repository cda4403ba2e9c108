/*
 * Base for items registered in the document's items table by id. Each item caches its evaluation
 * behind an invalid flag and keeps the set of lines that refer to it. Invalidate marks the item
 * and, through those lines, every Hyo containing them; Validate resets cached cell values and
 * re-evaluates only when marked. Cell source changes reach the item through its IHost
 * implementation and always invalidate it.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace Evretix.Core
{
    public abstract class Item : Entity<Sekkeisho>, Cell.IHost
    {
        internal readonly long id;

        internal readonly HashSet<Line> referrers = new HashSet<Line>();

        /// <summary>
        /// Starts true so that the first Validate evaluates.
        /// </summary>
        private bool invalid = true;

        public Item(Sekkeisho document) : base(document)
        {
            id = Document.NextItemID();

            Utilities.Add(Document, Document.items, id, this);
        }

        internal Item(Sekkeisho document, ref MessagePackReader reader) : base(document)
        {
            reader.ReadArrayHeader();
            id = reader.ReadInt64();

            Document.items.Add(id, this);
        }

        internal virtual void Dump(ref MessagePackWriter writer)
        {
            writer.WriteArrayHeader(1);

            writer.WriteInt64(id);
        }

        internal virtual void Remove()
        {
            Utilities.Remove(Document, Document.items, id, this);
        }

        public IReadOnlyCollection<Line> Referrers => referrers;

        public void Invalidate()
        {
            // Stopping at an already invalid item keeps propagation from repeating up the referrer
            // chain.
            if (invalid)
                return;

            Modify(x => invalid = x, invalid, true);

            foreach (var x in referrers)
                x.Parent.Invalidate();
        }

        public void Validate()
        {
            void reset()
            {
                // reset records itself, so undoing or redoing past this point clears the cached
                // values again.
                Document.Record(reset);
                Reset();
            }

            if (!invalid)
                return;

            reset();
            Evaluate();

            Modify(x => invalid = x, invalid, false);
        }

        protected abstract void Reset();

        protected abstract void Evaluate();

        void Cell.IHost.Modify<T>(Action<T> set, T old, T @new)
        {
            Modify(set, old, @new);

            Invalidate();
        }

        protected override void OnModified() => Document.OnItemModified(this);

        public abstract void Merge(Item other);
    }
}
