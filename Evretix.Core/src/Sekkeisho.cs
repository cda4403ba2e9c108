/*
 * Document that owns a set of items keyed by increasing IDs, a Module and a root Hyo, and saves
 * and loads them as MessagePack. When the module signals invalidation, each item is invalidated
 * once, and the next commit resets the module before validating the root. Loading reads the
 * module, the last ID and the items in the order Dump writes them, then runs actions the items
 * deferred until all are read. It finishes with a validation commit whose history is then reset.
 */
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace Evretix.Core
{
    public class Sekkeisho : Document
    {
        public event Action<Item> ItemModified;

        /// <summary>
        /// Sorted by ID, so Dump writes items in ascending ID order.
        /// </summary>
        internal readonly SortedDictionary<long, Item> items = new SortedDictionary<long, Item>();
        private long lastItemID;
        private bool invalid = true;

        public readonly Module Module;
        public readonly Hyo Root;

        /// <summary>
        /// Increments first and then returns, so a new ID is always one above the previous
        /// lastItemID. The loader expects the root at ID 1.
        /// </summary>
        internal long NextItemID()
        {
            Utilities.Modify(this, x => lastItemID = x, lastItemID, lastItemID + 1);

            return lastItemID;
        }

        /// <summary>
        /// The early return stops repeated Module.Invalidated events from walking all items again
        /// until a commit clears the flag.
        /// </summary>
        private void Invalidate()
        {
            if (invalid)
            {
                return;
            }

            Utilities.Modify(this, x => invalid = x, invalid, true);

            foreach (var i in items.Values)
            {
                i.Invalidate();
            }
        }

        protected override void OnCommitting()
        {
            // The reset registers itself with Record as well as resetting the module, so undo and
            // redo repeat the reset.
            void reset()
            {
                Record(reset);
                Module.Reset();
            }

            // The flag starts true, so the first commit after construction resets the module.
            if (invalid)
            {
                reset();

                Utilities.Modify(this, x => invalid = x, invalid, false);
            }

            Root.Validate();

            base.OnCommitting();
        }

        internal void OnItemModified(Item item)
        {
            ItemModified?.Invoke(item);
        }

        public Sekkeisho()
        {
            Module = new Module(this, Module.Builtins.Instance);
            Module.Invalidated += Invalidate;

            // Root is created inside a transaction so that its creation is recorded. Reset then
            // drops that history, so a new document starts with nothing to undo.
            Begin();

            Root = new Hyo(this);
            Commit(null);
            Reset();
        }

        private Sekkeisho(ref MessagePackReader reader)
        {
            reader.ReadArrayHeader();

            Module = new Module(this, Module.Builtins.Instance, ref reader);
            Module.Invalidated += Invalidate;

            // Items pass actions to this queue while they are read; the actions run only after
            // every item has been read.
            var q = new Queue<Action>();

            lastItemID = reader.ReadInt64();

            for (int i = 0, n = reader.ReadArrayHeader(); i < n; i++)
            {
                reader.ReadArrayHeader();

                // Each entry is [type name, data]. The name must match what Dump writes from
                // GetType().Name, and any name other than Hyo or Daika throws.
                switch (reader.ReadString())
                {
                    case nameof(Hyo):
                        _ = new Hyo(this, ref reader, q.Enqueue);
                        break;

                    case nameof(Daika):
                        _ = new Daika(this, ref reader, q.Enqueue);
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }

            while (q.TryDequeue(out var x))
            {
                x();
            }

            // The root is validated inside a transaction, and Reset then clears that history so a
            // loaded document starts with nothing to undo.
            Root = (Hyo)items[1];
            Begin();
            Root.Validate();
            Commit(null);
            Reset();
        }

        private void Dump(ref MessagePackWriter writer)
        {
            // Writes three fields in the order the loading constructor reads them: module, last
            // ID, items.
            writer.WriteArrayHeader(3);
            Module.Dump(ref writer);
            writer.WriteInt64(lastItemID);

            writer.WriteArrayHeader(items.Count);

            foreach (var i in items.Values)
            {
                writer.WriteArrayHeader(2);
                writer.Write(i.GetType().Name);
                i.Dump(ref writer);
            }
        }

        public IReadOnlyDictionary<long, Item> Items => items;

        public static ValueTask<Sekkeisho> LoadAsync(Stream stream, CancellationToken cancellation = default)
        {
            return MessagePackSerializer.DeserializeAsync<Sekkeisho>(stream, MessagePackSerializerOptions.Standard.WithResolver(Resolver.Instance), cancellation);
        }

        public Task SaveAsync(Stream stream, CancellationToken cancellation = default)
        {
            return MessagePackSerializer.SerializeAsync(stream, this, MessagePackSerializerOptions.Standard.WithResolver(Resolver.Instance), cancellation);
        }

        private class Resolver : IFormatterResolver
        {
            public static readonly IFormatterResolver Instance = new Resolver();

            public IMessagePackFormatter<T> GetFormatter<T>() => Cache<T>.Formatter;

            private class Formatter : IMessagePackFormatter<Sekkeisho>
            {
                public void Serialize(ref MessagePackWriter writer, Sekkeisho value, MessagePackSerializerOptions options)
                {
                    value.Dump(ref writer);
                }

                public Sekkeisho Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                {
                    return new Sekkeisho(ref reader);
                }
            }

            private static class Cache<T>
            {
                /// <summary>
                /// Resolved once per T through the static generic class. Only Sekkeisho gets the
                /// custom formatter; every other type uses BuiltinResolver.
                /// </summary>
                public static readonly IMessagePackFormatter<T> Formatter = typeof(T) == typeof(Sekkeisho) ? ((IMessagePackFormatter<T>)(object)new Formatter()) : BuiltinResolver.Instance.GetFormatter<T>();
            }
        }
    }
}
