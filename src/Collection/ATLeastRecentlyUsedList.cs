/*
 * Keeps a bounded list of distinct items with the newest at the front. Add and Insert take an item
 * out of its old place before putting it in its new one, and then CheckMaxCount drops items from
 * the end until at most MaxCount remain. The list-copying constructor also trims this way, but it
 * keeps any duplicates it is given. Every other IList member passes straight to the inner list
 * without removing duplicates or trimming, and that includes the indexer setter, RemoveAt and
 * Remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CALBEREL.Atlas.Collection
{
    public class ATLeastRecentlyUsedList<T> : IList<T>
    {
        private readonly IList<T> m_list;

        public int MaxCount { get; private set; }

        public ATLeastRecentlyUsedList(int a_maxCount)
        {
            // The capacity is one more than MaxCount because Insert briefly holds an extra item
            // before trimming.
            m_list = new List<T>(a_maxCount + 1);
            MaxCount = a_maxCount;
        }

        public ATLeastRecentlyUsedList(int a_maxCount, List<T> a_list)
        {
            m_list = new List<T>(a_list);
            MaxCount = a_maxCount;
            CheckMaxCount();
        }

        #region IEnumerable implementation

        public IEnumerator<T> GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IList implementation

        public void Add(T a_item)
        {
            // Newest goes first, so trimming drops the oldest: with MaxCount 3, [a,b,c] plus d
            // gives [d,a,b,c] and then [d,a,b], while adding b gives [b,a,c].
            Insert(0, a_item);
        }

        public void Insert(int a_index, T a_item)
        {
            // Removing first keeps each item at most once; with a full list of 3, inserting an
            // existing item leaves 3, a new one briefly makes 4 and the last is dropped. An item
            // removed before a_index moves the ones after it up by one.
            int oldIndex = m_list.IndexOf(a_item);
            m_list.Remove(a_item);
            // For example, [a,b,c] with Insert(3, a) removes a to leave [b,c] and then inserts at
            // 2, giving [b,c,a]. Without the minus one, index 3 would be out of range for the
            // two-item list.
            m_list.Insert(oldIndex >= 0 && oldIndex < a_index ? a_index - 1 : a_index, a_item);
            CheckMaxCount();
        }

        public void Clear()
        {
            m_list.Clear();
        }

        public bool Contains(T a_item)
        {
            return m_list.Contains(a_item);
        }

        public void CopyTo(T[] a_array, int a_arrayIndex)
        {
            m_list.CopyTo(a_array, a_arrayIndex);
        }

        public bool Remove(T a_item)
        {
            return m_list.Remove(a_item);
        }

        public int Count
        {
            get { return m_list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int IndexOf(T a_item)
        {
            return m_list.IndexOf(a_item);
        }

        public void RemoveAt(int a_index)
        {
            m_list.RemoveAt(a_index);
        }

        public T this[int a_index]
        {
            get { return m_list[a_index]; }
            set { m_list[a_index] = value; }
        }

        #endregion

        public IReadOnlyList<T> AsReadOnlyList()
        {
            // ReadOnlyCollection wraps this list instead of copying it, so later changes show
            // through the returned view.
            return new ReadOnlyCollection<T>(this);
        }

        private void CheckMaxCount()
        {
            // With MaxCount 0 or below, the loop empties the list.
            while (m_list.Count > MaxCount)
            {
                m_list.RemoveAt(m_list.Count - 1);
            }
        }



    }
}
