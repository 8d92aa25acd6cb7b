/*
 * Wraps a fixed snapshot of extensions as a read-only extension collection for an
 * IExtensibleObject owner. The constructor copies the given sequence into a list once, so later
 * changes to the source are not seen. Lookups and enumeration read that list, and the mutating
 * members leave it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;

namespace CALBEREL.Atlas.Model
{
    public class ATReadOnlyExtensionCollection<T> : IExtensionCollection<T> where T : System.ServiceModel.IExtensibleObject<T>
    {
        private readonly IReadOnlyList<IExtension<T>> m_extensions;

        public ATReadOnlyExtensionCollection(IEnumerable<IExtension<T>> a_extensions = null)
        {
            if (a_extensions == null)
            {
                m_extensions = new List<IExtension<T>>().AsReadOnly();
            }
            else
            {
                m_extensions = new List<IExtension<T>>(a_extensions).AsReadOnly();
            }
        }

 #region IExtensionCollection

        /// <summary>
        /// Returns the last extension assignable to E, so with [A1, A2] both of type A it returns
        /// A2; when nothing matches it returns default(E), which is null for reference types.
        /// </summary>
        public E Find<E>()
        {
            for (int i = m_extensions.Count - 1; i >= 0; --i)
            {
                // iterating over the extensions in reverse order gives us precedence for the last added extension of that type.
                IExtension<T> extension = m_extensions[i];
                if (extension is E)
                {
                    return (E)extension;
                }
            }

            return default(E);
        }

        /// <summary>
        /// Unlike Find, keeps the list order and builds a new, possibly empty Collection on each
        /// call.
        /// </summary>
        public Collection<E> FindAll<E>()
        {
            Collection<E> found = new Collection<E>();
            for (int i = 0; i < m_extensions.Count; ++i)
            {
                IExtension<T> extension = m_extensions[i];
                if (extension is E)
                {
                    found.Add((E)extension);
                }
            }

            return found;
        }

 #endregion IExtensionCollection

#region ICollection

        /// <summary>
        /// Add, Clear and Remove do nothing and Remove reports false, matching IsReadOnly being
        /// true.
        /// </summary>
        public void Add(IExtension<T> item)
        {
        }

        public void Clear()
        {
        }

        public bool Contains(IExtension<T> item)
        {
            return m_extensions.Contains(item);
        }

        public void CopyTo(IExtension<T>[] array, int arrayIndex)
        {
            // The target array needs room for Count items from arrayIndex on, or Array.Copy
            // throws.
            Array.Copy(m_extensions.ToArray(), 0, array, arrayIndex, m_extensions.Count);
        }

        public int Count => m_extensions.Count;

        public bool IsReadOnly => true;

        public bool Remove(IExtension<T> item)
        {
            return false;
        }

        public IEnumerator<IExtension<T>> GetEnumerator()
        {
            return m_extensions.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_extensions.GetEnumerator();
        }

#endregion ICollection
    }
}
