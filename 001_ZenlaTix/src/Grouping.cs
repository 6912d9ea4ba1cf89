using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZenlaTix
{
    /// <summary>
    /// One section of a grouped list. Key is the group display binding; the header templates show
    /// Key1 to Key3, and unused keys are passed as null or "".
    /// </summary>
    public class Grouping<K1, K2, K3, T> : ObservableCollection<T>
    {
        public K1 Key { get { return Key1; } }
        public K1 Key1 { get; private set; }
        public K2 Key2 { get; private set; }
        public K3 Key3 { get; private set; }

        public Grouping(K1 key1, K2 key2, K3 key3, IEnumerable<T> items) : base(items)
        {
            Key1 = key1;
            Key2 = key2;
            Key3 = key3;
        }
    }
}
