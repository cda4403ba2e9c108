/*
 * Base for document-owned objects whose value changes are recorded as reversible actions.
 */
using System;

namespace Evretix.Core
{
    public abstract class Entity<TDocument> where TDocument : Document
    {
        public readonly TDocument Document;

        protected abstract void OnModified();

        protected void Record(Action action) => Document.Record(action);

        protected void Modify<T>(Action<T> set, T old, T @new)
        {
            // The recorded inverse calls Modify with old and new swapped, so running it records
            // the forward change in turn.
            Record(() => Modify(set, @new, old));

            set(@new);

            OnModified();
        }

        protected Entity(TDocument document)
        {
            Document = document;
        }
    }
}
