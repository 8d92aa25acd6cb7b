/*
 * Observable collection that can raise its change notifications on the synchronization context
 * captured at construction, and that can replace its whole content with a single Reset. Both
 * overridden raise methods route through Dispatch, so the notifications from Swap follow the same
 * thread rule.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace CALBEREL.Atlas.Model
{
    /// <summary>
    /// Data bindable collection. With the auto dispatcher its notifications are raised on the
    /// synchronization context that was current when it was created.
    /// </summary>
    public class ATObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext m_context;

        public ATObservableCollection(bool a_enableAutoDispatcher = true)
        {
            // Null when disabled or when the creating thread has no context; notifications are
            // then raised inline on whatever thread changes the collection.
            m_context = a_enableAutoDispatcher ? SynchronizationContext.Current : null;
        }

        /// <summary>
        /// Replaces the whole content and raises one Reset.
        /// </summary>
        protected void Swap(IEnumerable<T> a_items)
        {
            // Keeps the base class's reentrancy rule during notifications before the content is
            // replaced.
            CheckReentrancy();
            // Changing Items directly skips the per-item notifications; the three events below
            // stand in for them.
            Items.Clear();
            foreach (T item in a_items ?? new T[0])
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs a_args)
        {
            Dispatch(() => base.OnCollectionChanged(a_args));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs a_args)
        {
            Dispatch(() => base.OnPropertyChanged(a_args));
        }

        private void Dispatch(System.Action a_raise)
        {
            // If no context was captured, or the code already runs on it, the notification is
            // raised now. Otherwise Post queues it, so it runs later and not in step with the
            // change.
            if (m_context == null || m_context == SynchronizationContext.Current)
            {
                a_raise();
            }
            else
            {
                m_context.Post(_ => a_raise(), null);
            }
        }
    }
}
