using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace VD.Core
{
    /// <summary>
    /// A live view of a list for binding: it wraps the list given (no copy), so changes through
    /// the view reach the list and changes of the list show in the view. It is an IList (for
    /// ListCollectionView and pagers) and raises CollectionChanged for changes made through it
    /// and, when the wrapped list is observable, for changes made to that list.
    /// </summary>
    public class BindingListView<T> : IList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly IList<T> list;

        public BindingListView() : this(new List<T>())
        {
        }

        public BindingListView(IList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            this.list = list;
            INotifyCollectionChanged observable = list as INotifyCollectionChanged;
            if (observable != null)
            {
                observable.CollectionChanged += (sender, e) => OnChanged(e);
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The wrapped list.
        /// </summary>
        public IList<T> List
        {
            get { return list; }
        }

        /// <summary>
        /// The wrapped list (second name used by callers).
        /// </summary>
        public IList<T> InnerList
        {
            get { return list; }
        }

        public int Count
        {
            get { return list.Count; }
        }

        public T this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                T old = list[index];
                list[index] = value;
                Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old, index));
            }
        }

        public void Add(T item)
        {
            Insert(list.Count, item);
        }

        public void Insert(int index, T item)
        {
            list.Insert(index, item);
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        public bool Remove(T item)
        {
            int index = list.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T item = list[index];
            list.RemoveAt(index);
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        public void Clear()
        {
            list.Clear();
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        bool ICollection<T>.Contains(T item)
        {
            return list.Contains(item);
        }

        /// <summary>
        /// True when the object is an item of the view (false for other types).
        /// </summary>
        public bool Contains(object value)
        {
            return value is T && list.Contains((T)value);
        }

        public int IndexOf(T item)
        {
            return list.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return list.IsReadOnly; }
        }

        bool IList.IsReadOnly
        {
            get { return list.IsReadOnly; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return list; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        int IList.Add(object value)
        {
            Add((T)value);
            return list.Count - 1;
        }

        int IList.IndexOf(object value)
        {
            return value is T ? list.IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (value is T)
            {
                Remove((T)value);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            foreach (T item in list)
            {
                array.SetValue(item, index++);
            }
        }

        /// <summary>
        /// Raises the events for a change made through the view. A wrapped observable list
        /// raises its own event, which reaches <see cref="OnChanged"/> instead.
        /// </summary>
        private void Notify(NotifyCollectionChangedEventArgs e)
        {
            if (!(list is INotifyCollectionChanged))
            {
                OnChanged(e);
            }
        }

        private void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
