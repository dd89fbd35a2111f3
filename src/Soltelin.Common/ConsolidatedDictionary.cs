/*
 * Layers a private writable dictionary over a secondary dictionary that the caller passes in.
 * Reads look in the local layer first and fall back to the secondary one, while every add, set,
 * clear and remove touches only the local layer, so the secondary dictionary is never modified
 * through this class. Keys, Values, Count, copying and enumeration are rebuilt on each call from
 * the union of both key sets, and the local value wins for a key held in both.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Soltelin.Common
{
    public class ConsolidatedDictionary<T, U> : IDictionary<T, U>, IDictionary
    {
        /// <summary>
        /// The read-only fallback layer is held by reference, so changes the caller makes to it
        /// show through here.
        /// </summary>
        IDictionary<T, U> secondaryDictionary;
        IDictionary<T, U> dictionary;

        public ConsolidatedDictionary(IDictionary<T, U> secondary)
        {
            dictionary = new Dictionary<T,U>();
            secondaryDictionary = secondary;
        }

        public IDictionary<T, U> InnerDictionary
        {
            get { return secondaryDictionary; }
        }

        /// <summary>
        /// Local entries shadow secondary ones: with secondary {a:1}, setting this["a"] = 2 makes
        /// reads return 2 while the secondary still holds 1, and removing "a" afterwards exposes 1
        /// again.
        /// </summary>
        public U this[T key]
        {
            get
            {
                if (!dictionary.ContainsKey(key))
                {
                    if (!secondaryDictionary.ContainsKey(key))
                    {
                        throw new KeyNotFoundException(String.Format("{0} is not defined.", key));  
                    }
                    else
                    {
                        return secondaryDictionary[key];
                    }
                }
                else
                {
                    return dictionary[key];
                }
            }
            set { dictionary[key] = value; }
        }

        public object this[object key]
        {
            get { return this[(T) key]; }
            set { this[(T)key] = (U)value; }
        }

        public ICollection<T> Keys
        {
            // Union drops duplicates, so a key present in both layers appears once, and each call
            // returns a fresh list.
            get { return dictionary.Keys.Union(secondaryDictionary.Keys).ToList<T>(); }
        }

        public ICollection<U> Values
        {
            get { return Keys.Select(key => dictionary.ContainsKey(key) ? dictionary[key] : secondaryDictionary[key]).ToList<U>(); }
        }

        public int Count
        {
            // Enumerates and merges both key sets on every call rather than reading a stored
            // total.
            get { return Keys.Count(); }
        }

        public bool IsReadOnly
        {
            get { return dictionary.IsReadOnly; }
        }

        public bool IsFixedSize
        {
            get { return (dictionary as IDictionary).IsFixedSize; }
        }

        ICollection IDictionary.Keys
        {
            get { return Keys.ToList(); }
        }

        ICollection IDictionary.Values
        {
            get { return Values.ToList(); }
        }

        public void Add(T key, U value)
        {
            dictionary.Add(key, value);
        }

        public void Add(KeyValuePair<T, U> item)
        {
            dictionary.Add(item);
        }

        public void Add(object key, object value)
        {
            Add((T)key, (U) value);
        }

        public void Clear()
        {
            // Only the local layer is emptied, so entries from the secondary dictionary stay
            // visible afterwards.
            dictionary.Clear();
        }

        public bool Contains(KeyValuePair<T, U> item)
        {
            if (Keys.Contains(item.Key))
            {
                return this[item.Key].Equals(item.Value);
            }

            return false;
        }

        public bool Contains(object key)
        {
            return ContainsKey((T) key);
        }

        public bool ContainsKey(T key)
        {
            return dictionary.ContainsKey(key) || secondaryDictionary.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<T, U>[] array, int arrayIndex)
        {
            Keys.Select(key => new KeyValuePair<T, U>(key, this[key])).ToArray().CopyTo(array, arrayIndex);
        }

        public void CopyTo(Array array, int index)
        {
            CopyTo(array as KeyValuePair<T, U>[], index);
        }

        public bool IsSynchronized
        {
            get { return (dictionary as IDictionary).IsSynchronized; }
        }

        public object SyncRoot
        {
            get { return (dictionary as IDictionary).SyncRoot; }
        }

        public IEnumerator<KeyValuePair<T, U>> GetEnumerator()
        {
            foreach (T key in Keys)
            {
            	yield return new KeyValuePair<T, U>(key, this[key]);
            }
        }

        /// <summary>
        /// Only local keys can be removed; a key found only in the secondary layer, or in neither
        /// layer, throws instead of returning false.
        /// </summary>
        public bool Remove(T key)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary.Remove(key);
            }
            else
            {
                throw new Exception("Could not remove secondary key.");
            }
        }

        public bool Remove(KeyValuePair<T, U> item)
        {
            return Remove(item.Key);
        }

        public void Remove(object key)
        {
            Remove((T)key);
        }

        public bool TryGetValue(T key, out U value)
        {
            // If the local lookup misses, the secondary TryGetValue supplies both the result and
            // the out value.
            return dictionary.TryGetValue(key, out value) || secondaryDictionary.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            // The non-generic enumerator walks a new Dictionary built from the merged pairs, so
            // changes made during iteration are not seen.
            return ((IDictionary)this.ToDictionary(pair => pair.Key, pair => pair.Value)).GetEnumerator();
        }
    }
}
