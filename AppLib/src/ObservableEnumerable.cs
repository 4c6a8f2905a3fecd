/*
 * Exposes a wrapped sequence, such as a query, as a collection that raises a Reset change whenever
 * an ObservableCollection registered with AddDependency changes. Bound views then enumerate the
 * whole sequence again.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;

namespace AppLib
{
    public class ObservableEnumerable<T> : INotifyCollectionChanged, IEnumerable<T>
    {
        readonly IEnumerable<T> coll;

        public ObservableEnumerable(IEnumerable<T> coll)
        {
            this.coll = coll;
        }

        // <OBSERVABLE> ===========================================================

        event NotifyCollectionChangedEventHandler _CollectionChanged;

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { _CollectionChanged += value; }
            remove { _CollectionChanged -= value; }
        }

        public IEnumerator<T> GetEnumerator() => coll.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => coll.GetEnumerator();

        /// <summary>
        /// Each call adds a handler to the source collection, which then holds a reference to this
        /// wrapper. Registering one collection twice raises two Resets for each change.
        /// </summary>
        public void AddDependency<S>(ObservableCollection<S> coll) => coll.CollectionChanged += OnCollectionChanged;

        protected virtual void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            => _CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));


    }
}
