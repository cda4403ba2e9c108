/*
 * Tracks whether the undo history differs from the last save and raises events around commit,
 * cancel, undo and redo. The saved field holds the undo-entry count at save time, and Modified
 * compares it with the current count. The mark -1 matches no count, so the document stays modified
 * until the next save or Reset.
 */
using System;

namespace Evretix.Core
{
    public class Document : Session
    {
        private int saved;

        public event Action ModifiedChanged;
        public event Action Committing;
        public event Action Committed;
        public event Action Canceled;
        public event Action Undone;
        public event Action Redone;

        protected virtual void OnModifiedChanged() => ModifiedChanged?.Invoke();
        protected virtual void OnCommitting() => Committing?.Invoke();
        protected virtual void OnCommitted() => Committed?.Invoke();
        protected virtual void OnCanceled() => Canceled?.Invoke();
        protected virtual void OnUndone() => Undone?.Invoke();
        protected virtual void OnRedone() => Redone?.Invoke();

        public bool Modified => saved != UndoEntries.Count;

        public void MarkSaved()
        {
            if (Modified)
            {
                saved = UndoEntries.Count;
                OnModifiedChanged();
            }
        }

        public void Reset()
        {
            var old = Modified;

            base.Clear();
            saved = 0;

            if (old)
                OnModifiedChanged();
        }

        public override void Commit(string name = null)
        {
            OnCommitting();

            var old = UndoEntries.Count;

            base.Commit(name);

            OnCommitted();

            // A saved count above the pre-commit count can no longer be matched, so it becomes -1.
            // A count equal to it means the document was unmodified before this commit, so the
            // flag change is announced.
            if (saved > old)
                saved = -1;
            else if (saved == old)
                OnModifiedChanged();
        }

        public override void Cancel()
        {
            base.Cancel();

            OnCanceled();
        }

        public override void Undo()
        {
            var old = UndoEntries.Count;

            base.Undo();

            OnUndone();

            // The event fires when the count leaves or lands on the saved mark: with saved at 3,
            // undoing from 4 to 3 makes the document unmodified.
            if (saved == old || saved == UndoEntries.Count)
                OnModifiedChanged();
        }

        public override void Redo()
        {
            var old = UndoEntries.Count;

            base.Redo();

            OnRedone();

            if (saved == old || saved == UndoEntries.Count)
                OnModifiedChanged();
        }

        public override void Clear()
        {
            // Mark 0 reads as unmodified once the entry count is 0, while -1 keeps a modified
            // document modified; unlike Reset, no event is raised here.
            saved = Modified ? -1 : 0;

            base.Clear();
        }
    }
}
