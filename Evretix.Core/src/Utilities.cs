/*
 * Extension methods that apply a change and record on the session an action performing its
 * inverse. Each inverse is built from these same methods, so running it records the forward change
 * again for redo. Catch and As carry an exception as a value and rethrow it when the value is
 * read.
 */
using System;
using System.Collections.Generic;

namespace Evretix.Core
{
    public static class Utilities
    {
        public static void Modify<T>(this Session @this, Action<T> set, T old, T @new)
        {
            // Recording before the set means a closed session throws and nothing changes; with old
            // 1 and new 2, this sets 2, and undo sets 1 while recording a set back to 2.
            @this.Record(() => Modify(@this, set, @new, old));

            set(@new);
        }

        public static void Insert<T>(this Session @this, IList<T> list, int index, T item)
        {
            @this.Record(() => RemoveAt(@this, list, index));
            list.Insert(index, item);
        }

        public static void RemoveAt<T>(this Session @this, IList<T> list, int index)
        {
            // The item is read first so that the inverse can reinsert it at the same index.
            var item = list[index];
            @this.Record(() => Insert(@this, list, index, item));
            list.RemoveAt(index);
        }

        public static void Add<TKey, TValue>(this Session @this, IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            @this.Record(() => Remove(@this, dictionary, key, value));
            dictionary.Add(key, value);
        }

        public static void Remove<TKey, TValue>(this Session @this, IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            @this.Record(() => Add(@this, dictionary, key, value));
            dictionary.Remove(key);
        }

        public static void Add<T>(this Session @this, ICollection<T> collection, T item)
        {
            @this.Record(() => Remove(@this, collection, item));
            collection.Add(item);
        }

        public static void Remove<T>(this Session @this, ICollection<T> collection, T item)
        {
            @this.Record(() => Add(@this, collection, item));
            collection.Remove(item);
        }

        public static T As<T>(this object @this)
        {
            if (@this is Exception e) throw e;

            return (T)@this;
        }

        public static object Catch(Func<object> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                return e;
            }
        }
    }
}
