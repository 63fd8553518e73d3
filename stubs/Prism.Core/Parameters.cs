// Stand-in for the parameter collections of the Prism.Core package (not served here): NavigationParameters
// (Prism.Regions) and DialogParameters (Prism.Services.Dialogs), both built on ParametersBase.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new();

        public void Add(string key, object value) => entries.Add(new KeyValuePair<string, object>(key, value));

        public T GetValue<T>(string key)
        {
            foreach (var entry in entries)
            {
                if (entry.Key == key && entry.Value is T typed)
                {
                    return typed;
                }
            }

            return default;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
