// Stands in for Android.OS.Bundle (Mono.Android): the string extras an Intent carries.
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ICollection<string> KeySet() => values.Keys;

        public string GetString(string key) => values.TryGetValue(key, out var value) ? value : null;

        internal void PutString(string key, string value)
        {
            values[key] = value;
        }
    }
}
