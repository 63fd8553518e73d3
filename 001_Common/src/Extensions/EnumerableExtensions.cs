/*
 * Extension method that copies any sequence, in order, into a new ObservableCollection; a null
 * source throws.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }
    }
}
