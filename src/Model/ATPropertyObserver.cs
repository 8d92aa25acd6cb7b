/*
 * Calls a set of registered handlers whenever any observed object raises PropertyChanged,
 * optionally filtered by property name. Each AddObservedObject subscribes a filtering handler. It
 * records the source, strongly or through a WeakReference, together with that handler, so Dispose
 * can unsubscribe it. Handlers can be registered before or after sources are added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CALBEREL.Atlas.Model
{
    /// <summary>
    /// Watches objects for property changes and calls the registered handlers on each change.
    /// A weak observer does not keep the observed objects alive.
    /// </summary>
    public class ATPropertyObserver : IDisposable
    {
        public enum SourceReference
        {
            Strong,
            Weak
        }

        private readonly SourceReference m_sourceReference;
        /// <summary>
        /// Pairs each source, or its WeakReference, with the exact handler subscribed to it, which
        /// Dispose needs in order to remove it.
        /// </summary>
        private readonly List<Tuple<object, PropertyChangedEventHandler>> m_sources = new List<Tuple<object, PropertyChangedEventHandler>>();
        private readonly List<Action> m_anyChangeHandlers = new List<Action>();

        private ATPropertyObserver(SourceReference a_sourceReference)
        {
            m_sourceReference = a_sourceReference;
        }

        /// <summary>
        /// Creates an observer of either mode, as the argument says.
        /// </summary>
        public static ATPropertyObserver CreateWeak(SourceReference a_sourceReference)
        {
            return new ATPropertyObserver(a_sourceReference);
        }

        /// <summary>
        /// Observes the object; with property names given, only changes of those properties count.
        /// </summary>
        public void AddObservedObject(INotifyPropertyChanged a_source, params string[] a_propertyNames)
        {
            PropertyChangedEventHandler handler = (s, e) =>
            {
                // With no names given every change counts; otherwise only the listed property
                // names raise.
                if (a_propertyNames.Length == 0 || Array.IndexOf(a_propertyNames, e.PropertyName) >= 0)
                {
                    RaiseAnyChange();
                }
            };
            a_source.PropertyChanged += handler;
            lock (m_sources)
            {
                m_sources.Add(Tuple.Create(m_sourceReference == SourceReference.Weak ? (object)new WeakReference(a_source) : a_source, handler));
            }
        }

        public void RegisterAnyChangeHandler(Action a_handler)
        {
            lock (m_anyChangeHandlers)
            {
                m_anyChangeHandlers.Add(a_handler);
            }
        }

        private void RaiseAnyChange()
        {
            Action[] handlers;
            lock (m_anyChangeHandlers)
            {
                // Copies the handlers under the lock and calls them outside it, so a handler may
                // register another handler. The new one runs from the next change on.
                handlers = m_anyChangeHandlers.ToArray();
            }

            foreach (var handler in handlers)
            {
                handler();
            }
        }

        public void Dispose()
        {
            lock (m_sources)
            {
                foreach (var entry in m_sources)
                {
                    // A collected weak source leaves Target null, so the WeakReference itself is
                    // tested; it fails the type check and is skipped.
                    var source = (entry.Item1 as WeakReference)?.Target ?? entry.Item1;
                    if (source is INotifyPropertyChanged notify)
                    {
                        notify.PropertyChanged -= entry.Item2;
                    }
                }

                m_sources.Clear();
            }
        }
    }
}
