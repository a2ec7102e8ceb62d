using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VD.Core.Common
{
    /// <summary>
    /// A list that XmlSerializer writes and reads as a plain sequence of elements and that raises
    /// CollectionChanged on every change.
    /// </summary>
    public class SerializableList<T> : ObservableCollection<T>
    {
        public SerializableList()
        {
        }

        public SerializableList(IEnumerable<T> items) : base(items)
        {
        }
    }
}
