using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CALBEREL.Atlas.Model
{
    /// <summary>
    /// This class is data bindable and allows it to initialize the content of the AtlasCollection by calling a provided function, which returns an IEnumerable.
    /// In addition it's possible to register data triggers, which refreshes the collections content.
    /// </summary>
    /// <typeparam name="T">Type of the collection instances</typeparam>
    public class ATDataTriggerCollection<T> : ATObservableCollection<T>
    {
        private readonly Func<IEnumerable<T>> m_getData;

        private ConcurrentDictionary<string, ATPropertyObserver> m_observer;
        private long m_triggerObserverKey;

        /// <summary>
        /// Creates a collection instance.
        /// </summary>
        /// <param name="a_getData">Func, which returns an IEnumerable of the contained objects, this func is called during construction and e.g. during a manual refresh</param>
        /// <param name="a_enableAutoDispatcher">Indicates whether use dispatcher automatically or not, default is true</param>
        public ATDataTriggerCollection(Func<IEnumerable<T>> a_getData, bool a_enableAutoDispatcher = true)
            : base(a_enableAutoDispatcher)
        {
            if (a_getData == null)
            {
                throw new ArgumentNullException(nameof(a_getData));
            }

            m_getData = a_getData;
            RefreshData();
        }

        /// <summary>
        /// Refreshes the content of the collection.
        /// </summary>
        public void RefreshData()
        {
            // Each refresh calls the data function again and swaps in the full result.
            Swap(m_getData());
        }

        /// <summary>
        /// Adds a filter, which triggers a content refresh.
        /// </summary>
        /// <param name="a_initObserver">Action which initializes the observer provided by the collection (e.g. adding observed objects, attributes, ...)</param>
        /// <param name="a_uniqueKey">Unique identifier for the observer, if already added, no new observer will be registered. If empty a new observer will be registered.</param>
        public void AddDataTrigger(Action<ATPropertyObserver> a_initObserver, string a_uniqueKey = null)
        {
            if (a_initObserver == null)
            {
                throw new ArgumentNullException(nameof(a_initObserver));
            }

            // The dictionary is created lazily. CompareExchange makes sure concurrent callers all
            // end up sharing one instance.
            if (m_observer == null)
            {
                Interlocked.CompareExchange(ref m_observer, new ConcurrentDictionary<string, ATPropertyObserver>(), null);
            }

            if (m_observer == null)
            {
                throw new InvalidOperationException();
            }

            // An empty key gets a generated key from an increasing counter, so each such call
            // registers a new observer.
            if (string.IsNullOrEmpty(a_uniqueKey))
            {
                a_uniqueKey = "ATDataTriggerCollection_" + Interlocked.Increment(ref m_triggerObserverKey);
            }

            // ContainsKey followed by TryAdd is not atomic. If two callers race on the same key,
            // the one that loses disposes its own observer in the TryAdd branch.
            if (m_observer.ContainsKey(a_uniqueKey))
            {
                return;
            }

            var observer = ATPropertyObserver.CreateWeak(ATPropertyObserver.SourceReference.Weak); // pro observer wird ein dispatcher erzeugt, daher pro collection nur einen Observer registieren!

            a_initObserver(observer);
            // Any change seen by the observer refreshes the whole collection.
            observer.RegisterAnyChangeHandler(RefreshData);

            if (!m_observer.TryAdd(a_uniqueKey, observer))
            {
                ATCSServices.SafeDispose(observer);
            }
        }
    }
}
