using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZenlaTix
{
    /// <summary>
    /// An ObservableCollection that can put its items in their CompareTo order in place.
    /// </summary>
    public class SortableObservableCollection<T> : ObservableCollection<T> where T : IComparable<T>
    {
        public void Sort()
        {
            var sorted = this.OrderBy(item => item).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int current = IndexOf(sorted[i]);
                if (current != i)
                    Move(current, i);
            }
        }
    }
}
