// Stands in for Java.Lang (Mono.Android): Object, the base of the Android objects, which also wraps the values the bindings convert to Java, and ICharSequence.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        private readonly object value;

        public Object()
        {
        }

        internal Object(object value)
        {
            this.value = value;
        }

        // The .NET value this object wraps (a Java Boolean, a Java String...), or null for a plain object.
        internal object Value => value;

        public static implicit operator Object(bool value) => new Object(value);

        public override string ToString()
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            return value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : base.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public interface ICharSequence
    {
    }
}
