// Stand-in for the parameter collections of the Prism.Core package (not served here): NavigationParameters
// (Prism.Regions) and DialogParameters (Prism.Services.Dialogs), both built on ParametersBase.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new();

        protected ParametersBase()
        {
        }

        /// <summary>
        /// Reads a query such as "key=value&amp;other=value"; each part is split at its first '='.
        /// </summary>
        protected ParametersBase(string query)
        {
            foreach (string part in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                string key = separator < 0 ? part : part.Substring(0, separator);
                string value = separator < 0 ? string.Empty : part.Substring(separator + 1);
                Add(Uri.UnescapeDataString(key), Uri.UnescapeDataString(value));
            }
        }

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
