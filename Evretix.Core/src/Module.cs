/*
 * Keeps an ordered collection of cells and nested modules that can be edited, saved to and loaded
 * from MessagePack, merged against another module, and searched by name. Each edit runs through
 * Modify, which applies its changes through Utilities with the shared Session and then raises
 * Modified. Structural and source changes also raise Invalidated, and nested modules forward both
 * events to their parent. Name lookups fall back to the outer IModule, and a chain of outers can
 * end at Builtins, which supplies a few decimal functions.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evretix.Core
{
    /// <summary>
    /// Entries are kept in a list for order and in name2entry for lookup. An entry with an empty
    /// name stays only in the list, so any number of entries can be unnamed, but none of them can
    /// be found by name.
    /// </summary>
    public class Module : IModule, IModuleValue, Cell.IHost
    {
        /// <summary>
        /// The source shown is the custom source when set, else the master source; Merge replaces
        /// only the master, so a custom override survives a merge.
        /// </summary>
        public class Cell : Core.Cell, IModuleValue
        {
            /// <summary>
            /// Writes master then custom; a null custom source is written as nil, and the reading
            /// constructors get it back as null.
            /// </summary>
            void IModuleValue.Dump(ref MessagePackWriter writer)
            {
                writer.WriteArrayHeader(2);
                writer.Write(this.MasterSource);
                writer.Write(this.CustomSource);
            }

            /// <summary>
            /// The custom source goes to the base, so base.Source is the custom text while the
            /// master is held in this class.
            /// </summary>
            public Cell(Module module, string masterSource, string customSource) : base(module, module, customSource, false)
            {
                this.masterSource = masterSource;
            }
            private Cell(Module module, string masterSource, ref MessagePackReader reader) : this(module, masterSource, reader.ReadString())
            {
            }
            private Cell(Module module, int declaredCount, ref MessagePackReader reader) : this(module, reader.ReadString(), ref reader)
            {
            }
            /// <summary>
            /// Reading runs through the constructor chain: the array header first, then the master
            /// source, then the custom source, the same order Dump writes.
            /// </summary>
            public Cell(Module module, ref MessagePackReader reader) : this(module, reader.ReadArrayHeader(), ref reader)
            {
            }

            private string masterSource;
            public string MasterSource
            {
                get => this.masterSource;
                internal set => this.ModifySource(x => { this.masterSource = x; }, this.masterSource, value);
            }
            public string CustomSource => base.Source;
            /// <summary>
            /// Example: custom null and master "x" gives "x"; custom "y" gives "y" whatever the
            /// master is.
            /// </summary>
            public override string Source => this.CustomSource ?? this.MasterSource;
        }
        /// <summary>
        /// Holds a value, its owning module and a name; its position is not stored but looked up in
        /// the module's list each time.
        /// </summary>
        public class Entry
        {
            public readonly Module Module;
            public readonly IModuleValue Value;
            private string name;
            internal Entry(Module module, string name, IModuleValue value)
            {
                this.Module = module;
                this.name = name;
                this.Value = value;
            }
            /// <summary>
            /// Inside one edit, the order is: detach events, drop the name mapping, remove from the
            /// list, then invalidate. The Index argument of RemoveAt is evaluated before the list
            /// changes.
            /// </summary>
            public void Remove()
            {
                this.Module.Modify(() =>
                {
                    // Detaches a sub-module's handlers so a removed child no longer raises events
                    // on this module; undoing the removal attaches them again.
                    if (this.Value is Module module)
                    {
                        Utilities.Modify(this.Module.session, attached =>
                        {
                            module.Modified -= this.Module.OnModified;
                            module.Invalidated -= this.Module.OnInvalidated;
                            if (attached)
                            {
                                this.Module.Attach(module);
                            }
                        }, true, false);
                    }
                    // Unnamed entries were never put in name2entry, so only named ones are removed
                    // from it.
                    if (this.name.Length > 0)
                    {
                        Utilities.Remove(this.Module.session, this.Module.name2entry, this.name, this);
                    }
                    Utilities.RemoveAt(this.Module.session, this.Module.entries, this.Index);
                    this.Module.OnInvalidated();
                });
            }
            /// <summary>
            /// A linear search of the list; it gives -1 once the entry has been removed.
            /// </summary>
            public int Index
            {
                get => this.Module.entries.IndexOf(this);
                set
                {
                    // Read once before the edit, because the value changes as soon as the entry
                    // leaves the list.
                    var index = this.Index;
                    if (value != index)
                    {
                        this.Module.Modify(() =>
                        {
                            Utilities.RemoveAt(this.Module.session, this.Module.entries, index);
                            // Inserting at value after the removal leaves the entry at value, so
                            // Index reads back what was set; moving index 1 to 4 inserts at 4.
                            Utilities.Insert(this.Module.session, this.Module.entries, value, this);
                        });
                    }
                }
            }
            public string Name
            {
                get => this.name;
                set
                {
                    if (value == this.name) { return; }
                    // The clash check runs before any edit, so a duplicate name leaves everything
                    // unchanged. The empty string is never a key, so renaming to "" never clashes.
                    if (this.Module.name2entry.ContainsKey(value))
                    {
                        throw new ArgumentException("already exists");
                    }
                    this.Module.Modify(() =>
                    {
                        // Each mapping step runs only for a non-empty name, so renaming to or from
                        // "" takes the entry out of, or puts it into, name lookup.
                        if (this.name.Length > 0)
                        {
                            Utilities.Remove(this.Module.session, this.Module.name2entry, this.name, this);
                        }
                        Utilities.Modify(this.Module.session, x => { this.name = x; }, this.name, value);
                        if (this.name.Length > 0)
                        {
                            Utilities.Add(this.Module.session, this.Module.name2entry, this.name, this);
                        }
                        this.Module.OnInvalidated();
                    });
                }
            }
        }

        /// <summary>
        /// Passed to every nested module created here, so all edits in one tree go to the same
        /// session.
        /// </summary>
        private readonly Session session;
        /// <summary>
        /// Where Get looks next when a name is not found here.
        /// </summary>
        private readonly IModule outer;

        object IModuleValue.Value => this;

        /// <summary>
        /// Cell source changes come in here: the change goes through Utilities inside Modify, and
        /// then Invalidated is raised.
        /// </summary>
        void Cell.IHost.Modify<T>(Action<T> set, T old, T @new)
        {
            this.Modify(() =>
            {
                Utilities.Modify(this.session, set, old, @new);
                this.OnInvalidated();
            });
        }
        /// <summary>
        /// NotifyModified is recorded with the session before the change runs and is called after
        /// it, so Modified is raised once the change is in place.
        /// </summary>
        private void Modify(Action action)
        {
            this.session.Record(this.NotifyModified);
            action();
            this.NotifyModified();
        }
        public event Action Modified;
        private void OnModified()
        {
            this.Modified?.Invoke();
        }
        public event Action Invalidated;
        private void OnInvalidated()
        {
            this.Invalidated?.Invoke();
        }

        /// <summary>
        /// Order of entries as saved and listed; name2entry indexes the named subset and must
        /// change together with it.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<string, Entry> name2entry = new Dictionary<string, Entry>();

        public Module(Session session, IModule outer)
        {
            this.session = session;
            this.outer = outer;
        }
        /// <summary>
        /// Expects an array of [name, type, value] arrays as Dump writes them. Loading bypasses
        /// Modify, so nothing is recorded and no events fire.
        /// </summary>
        internal Module(Session session, IModule outer, ref MessagePackReader reader) : this(session, outer)
        {
            var n = reader.ReadArrayHeader();
            for (int i = 0; i < n; i++)
            {
                reader.ReadArrayHeader();
                var name = reader.ReadString();
                Entry entry;
                // The tag is the short class name that Dump writes; any other tag stops loading
                // with an exception.
                switch (reader.ReadString())
                {
                    case nameof(Cell):
                        entry = new Entry(this, name, new Cell(this, ref reader));
                        break;
                    case nameof(Module):
                        entry = new Entry(this, name, this.Attach(new Module(session, this, ref reader)));
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                this.entries.Add(entry);
                if (name.Length > 0)
                {
                    // Dictionary.Add throws on a repeated key, so data with two entries of the
                    // same non-empty name fails to load.
                    this.name2entry.Add(name, entry);
                }
            }
        }
        public void Dump(ref MessagePackWriter writer)
        {
            writer.WriteArrayHeader(this.entries.Count);
            foreach (var entry in this.entries)
            {
                writer.WriteArrayHeader(3);
                writer.Write(entry.Name);
                writer.Write(entry.Value.GetType().Name);
                entry.Value.Dump(ref writer);
            }
        }

        public IReadOnlyList<Entry> Entries => this.entries;
        public Entry Find(string name)
        {
            return this.name2entry.TryGetValue(name, out var entry) ? entry : null;
        }
        /// <summary>
        /// The entry is appended at the end; callers that need another position set Index
        /// afterwards, as Merge does.
        /// </summary>
        private Entry Add(string name, IModuleValue value)
        {
            var entry = new Entry(this, name, value);
            this.Modify(() =>
            {
                Utilities.Add(this.session, this.entries, entry);
                if (name.Length > 0)
                {
                    Utilities.Add(this.session, this.name2entry, name, entry);
                }
                this.OnInvalidated();
            });
            return entry;
        }
        public Entry AddCell(string name, string masterSource, string customSource = null)
        {
            return this.Add(name, new Cell(this, masterSource, customSource));
        }
        /// <summary>
        /// Subscribes this module's handlers to the child's events, so the child's changes reach
        /// this module's listeners; returns the child so the call can be nested.
        /// </summary>
        private Module Attach(Module module)
        {
            module.Modified += this.OnModified;
            module.Invalidated += this.OnInvalidated;
            return module;
        }
        public Entry AddModule(string name)
        {
            return this.Add(name, this.Attach(new Module(this.session, this)));
        }

        /// <summary>
        /// Recurses into child modules through their own Reset; it is not wrapped in Modify.
        /// </summary>
        public void Reset()
        {
            foreach (var entry in this.entries)
            {
                entry.Value.Reset();
            }
        }
        /// <summary>
        /// A local name hides the same name in outer modules, so an entry named "round" is found
        /// before the builtin.
        /// </summary>
        public object Get(string name)
        {
            return this.name2entry.TryGetValue(name, out var entry) ? entry.Value.Value : this.outer.Get(name);
        }

        /// <summary>
        /// Makes this module's named entries follow other. Names missing from other are removed,
        /// and matching names of the same kind are kept. New names are inserted after the last
        /// matched entry. Unnamed entries here are left alone, and unnamed ones in other are
        /// skipped.
        /// </summary>
        internal void Merge(Module other)
        {
            // ToList copies the matches first, because Remove changes name2entry, which would
            // otherwise still be enumerated.
            foreach (var entry in this.name2entry.Values.Where(x => !other.name2entry.ContainsKey(x.Name)).ToList())
            {
                entry.Remove();
            }
            // The insert position for the next new entry. Example: this holds [a, b] and other
            // holds [b, c]. a is removed; b matches at 0, so index becomes 1; c is appended and
            // then moved to 1, giving [b, c].
            var index = 0;
            foreach (var entry in other.Entries.Where(x => x.Name.Length > 0))
            {
                Entry existing;
                if (this.name2entry.TryGetValue(entry.Name, out existing))
                {
                    // When the kinds differ, index keeps the old entry's position, so its
                    // replacement goes into the same slot.
                    index = existing.Index;
                    if (entry.Value.GetType() == existing.Value.GetType())
                    {
                        index++;
                    }
                    else
                    {
                        existing.Remove();
                        existing = null;
                    }
                }
                switch (entry.Value)
                {
                    case Cell cell:
                        // An existing cell keeps its own custom source; only its master is
                        // replaced.
                        if (existing == null)
                        {
                            // cell.Source is other's shown source, so any custom override there
                            // becomes the master here, and the new cell has no custom source.
                            this.Add(entry.Name, new Cell(this, cell.Source, null)).Index = index++;
                        }
                        else
                        {
                            ((Cell)existing.Value).MasterSource = cell.Source;
                        }
                        break;
                    case Module module:
                        if (existing == null)
                        {
                            // A new sub-module starts empty and is filled by the recursive Merge
                            // below.
                            existing = this.AddModule(entry.Name);
                            existing.Index = index++;
                        }
                        ((Module)existing.Value).Merge(module);
                        break;
                }
            }
        }

        /// <summary>
        /// Get indexes the shared table directly, so an unknown name throws KeyNotFoundException
        /// instead of returning null.
        /// </summary>
        public class Builtins : IModule
        {
            public static readonly Builtins Instance = new Builtins();

            public object Get(string name)
            {
                return builtins[name];
            }
        }
        /// <summary>
        /// Each function checks its argument count and unboxes its arguments as decimal. A wrong
        /// count throws ArgumentException, and a non-decimal argument throws InvalidCastException.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, object> builtins = new Dictionary<string, object>
        {
            ["atValidDigits"] = new Func<IReadOnlyList<object>, object>(xs =>
            {
                if (xs.Count != 3) throw new ArgumentException();
                // The digit count is converted from decimal to byte, which drops the fraction (2.7
                // gives 2) and throws OverflowException outside 0 to 255. The third argument must
                // itself be such a function; it is called with one decimal.
                return ((decimal)xs[0]).AtValidDigits((byte)(decimal)xs[1],
                    x => (decimal)((Func<IReadOnlyList<object>, object>)xs[2])(new object[] { x }));
            }),
            ["ceil"] = new Func<IReadOnlyList<object>, object>(xs =>
            {
                if (xs.Count != 1) throw new ArgumentException();
                // Example: 1.2 gives 2, and -1.5 gives -1.
                return decimal.Ceiling((decimal)xs[0]);
            }),
            ["floor"] = new Func<IReadOnlyList<object>, object>(xs =>
            {
                if (xs.Count != 1) throw new ArgumentException();
                // Example: 1.8 gives 1, and -1.5 gives -2.
                return decimal.Floor((decimal)xs[0]);
            }),
            ["round"] = new Func<IReadOnlyList<object>, object>(xs =>
            {
                if (xs.Count != 1) throw new ArgumentException();
                // Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3.
                return decimal.Round((decimal)xs[0], MidpointRounding.AwayFromZero);
            }),
            ["truncate"] = new Func<IReadOnlyList<object>, object>(xs =>
            {
                if (xs.Count != 1) throw new ArgumentException();
                // Drops the fraction toward zero: 1.8 gives 1, and -1.8 gives -1.
                return decimal.Truncate((decimal)xs[0]);
            }),
        };
        /// <summary>
        /// Records with the session a callback whose only step is to record this method again, then
        /// raises Modified. Whenever the session runs that callback, another NotifyModified is
        /// recorded in turn.
        /// </summary>
        private void NotifyModified()
        {
            this.session.Record(() =>
            {
                this.session.Record(this.NotifyModified);
            });
            this.OnModified();
        }
    }
}
