/*
 * Recomputes one aggregate value from an observable collection and pushes it through a setter. The
 * constructor subscribes to CollectionChanged and then runs the handler once, so the target holds
 * a value before any change occurs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AppLib
{
    public class AutoAggregation<T>
    {
        readonly ObservableEnumerable<T> coll;
        readonly Func<IEnumerable<T>, T> aggregationFunc;
        readonly Action<T> setterAction;

        public AutoAggregation(ObservableEnumerable<T> coll, Func<IEnumerable<T>, T> aggregationFunc, Action<T> setterAction)
        {
            this.coll = coll;
            this.aggregationFunc = aggregationFunc;
            this.setterAction = setterAction;

            coll.CollectionChanged += OnCollectionChanged;
            OnCollectionChanged(coll, null);
        }

        /// <summary>
        /// Ignores the event arguments and re-aggregates the whole collection, so adds, removes and
        /// resets are all treated the same way. The constructor passes null for them.
        /// </summary>
        protected virtual void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            setterAction(aggregationFunc(coll));
        }
    }
}
