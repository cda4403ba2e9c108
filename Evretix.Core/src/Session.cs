/*
 * Groups reversible changes into undo and redo entries. Between Begin and Commit, Record pushes
 * inverse actions onto the open step, and Commit stores them as one undo entry. Undo and Redo run
 * an entry inside a new step, so the actions it records become the opposite entry. Cancel runs the
 * open step's inverses and drops whatever they record. Only one step can be open at a time.
 */
using System;
using System.Collections.Generic;

namespace Evretix.Core
{
    public class Session
    {
        private readonly List<Entry> undos = new List<Entry>();
        private readonly List<Entry> redos = new List<Entry>();

        /// <summary>
        /// Null when no step is open; otherwise holds the inverse actions of the open step.
        /// </summary>
        private Stack<Action> recording;

        private void AssertBegun()
        {
            if (recording == null) throw new InvalidOperationException("not yet begun.");
        }

        private void AssertNotBegun()
        {
            if (recording != null) throw new InvalidOperationException("already begun.");
        }

        public IReadOnlyList<Entry> UndoEntries => undos;

        public IReadOnlyList<Entry> RedoEntries => redos;

        public bool IsRecording => recording != null;

        public virtual void Begin()
        {
            AssertNotBegun();

            recording = new Stack<Action>();
        }

        public virtual void Commit(string message = null)
        {
            AssertBegun();

            // An empty step still adds an undo entry, and a new change makes the redo history
            // unreachable, so it is dropped.
            undos.Add(new Entry(message, recording));
            recording = null;
            redos.Clear();
        }

        public virtual void Cancel()
        {
            AssertBegun();

            var entry = new Entry(null, recording);
            // Inverse actions call Record themselves, so a fresh step must be open to absorb what
            // they push; that step is thrown away in finally.
            recording = new Stack<Action>();
            try
            {
                entry.Execute();
            }
            finally
            {
                recording = null;
            }
        }

        /// <summary>
        /// Throws if a step is already begun (Begin) or the undo list is empty (index -1); the step
        /// that Undo begins is ended even when it throws. Executing the entry records its inverses,
        /// which become the redo entry under the same message.
        /// </summary>
        public virtual void Undo()
        {
            Begin();

            try
            {
                var last = undos.Count - 1;
                var entry = undos[last];
                undos.RemoveAt(last);
                entry.Execute();
                redos.Add(new Entry(entry.Message, recording));
            }
            finally
            {
                recording = null;
            }
        }

        public virtual void Redo()
        {
            Begin();

            try
            {
                var last = redos.Count - 1;
                var entry = redos[last];
                redos.RemoveAt(last);
                entry.Execute();
                undos.Add(new Entry(entry.Message, recording));
            }
            finally
            {
                recording = null;
            }
        }

        public virtual void Clear()
        {
            AssertNotBegun();

            undos.Clear();
            redos.Clear();
        }

        public void Record(Action action)
        {
            AssertBegun();

            recording.Push(action);
        }

        public class Entry
        {
            public readonly string Message;

            internal readonly Stack<Action> actions;

            internal Entry(string message, Stack<Action> actions)
            {
                Message = message;
                this.actions = actions;
                // Releases the spare capacity of the stack that the entry keeps.
                this.actions.TrimExcess();
            }

            internal void Execute()
            {
                // Enumerating a Stack yields the last pushed action first without popping, so
                // changes are reversed newest first; pushes A then B run B then A.
                foreach (var action in actions)
                {
                    action();
                }
            }
        }
    }
}
