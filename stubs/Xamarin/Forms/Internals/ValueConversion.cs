// Part of the Xamarin.Forms stand-in: the value conversions that Forms does when a value is set through a
// binding or read from XAML text (strings to Color, Thickness, LayoutOptions, GridLength, enums, numbers...,
// and the implicit operators of the target type).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms.Internals
{
    static class ValueConversion
    {
        public static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (type == null || type == typeof(object)) return true;
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null)
            {
                result = type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
                return true;
            }
            if (type.IsInstanceOfType(value)) return true;
            if (underlying != null) type = underlying;
            if (type.IsInstanceOfType(value)) return true;

            if (value is string text && TryFromString(text, type, out result)) return true;

            var implicitOperator = FindOperator(type, value.GetType(), type) ?? FindOperator(value.GetType(), value.GetType(), type);
            if (implicitOperator != null)
            {
                result = implicitOperator.Invoke(null, new[] { value });
                return true;
            }
            if (type == typeof(string))
            {
                result = Convert.ToString(value, CultureInfo.CurrentCulture);
                return true;
            }
            if (type.IsEnum && value is IConvertible)
            {
                try
                {
                    result = Enum.ToObject(type, value);
                    return true;
                }
                catch (ArgumentException)
                {
                }
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                try
                {
                    result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (FormatException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            result = null;
            return false;
        }

        static MethodInfo FindOperator(Type declaring, Type from, Type to)
        {
            foreach (var method in declaring.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "op_Implicit" || method.ReturnType != to) continue;
                var parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(from))
                    return method;
            }
            return null;
        }

        // The Forms type converters for text, as XAML and bindings use them.
        public static bool TryFromString(string text, Type type, out object result)
        {
            result = null;
            var value = text.Trim();
            var culture = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { result = text; return true; }
            if (type == typeof(object)) { result = text; return true; }
            if (type == typeof(bool))
            {
                if (bool.TryParse(value, out var b)) { result = b; return true; }
                return false;
            }
            if (type.IsEnum)
            {
                try
                {
                    // flags are written "Bold,Italic" or "Bold|Italic"
                    result = Enum.Parse(type, value.Replace('|', ','), true);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            if (type == typeof(int)) { if (int.TryParse(value, NumberStyles.Integer, culture, out var i)) { result = i; return true; } return false; }
            if (type == typeof(long)) { if (long.TryParse(value, NumberStyles.Integer, culture, out var l)) { result = l; return true; } return false; }
            if (type == typeof(double)) { if (double.TryParse(value, NumberStyles.Float, culture, out var d)) { result = d; return true; } return false; }
            if (type == typeof(float)) { if (float.TryParse(value, NumberStyles.Float, culture, out var f)) { result = f; return true; } return false; }
            if (type == typeof(decimal)) { if (decimal.TryParse(value, NumberStyles.Float, culture, out var m)) { result = m; return true; } return false; }
            if (type == typeof(TimeSpan)) { if (TimeSpan.TryParse(value, culture, out var t)) { result = t; return true; } return false; }
            if (type == typeof(DateTime)) { if (DateTime.TryParse(value, culture, DateTimeStyles.None, out var dt)) { result = dt; return true; } return false; }
            if (type == typeof(Uri)) { result = new Uri(value, UriKind.RelativeOrAbsolute); return true; }
            if (type == typeof(Color)) { result = Color.FromText(value); return true; }
            if (type == typeof(Thickness))
            {
                var n = Numbers(value);
                if (n == null) return false;
                if (n.Length == 1) { result = new Thickness(n[0]); return true; }
                if (n.Length == 2) { result = new Thickness(n[0], n[1]); return true; }
                if (n.Length == 4) { result = new Thickness(n[0], n[1], n[2], n[3]); return true; }
                return false;
            }
            if (type == typeof(Rectangle))
            {
                var n = Numbers(value);
                if (n == null || n.Length != 4) return false;
                result = new Rectangle(n[0], n[1], n[2], n[3]);
                return true;
            }
            if (type == typeof(Point))
            {
                var n = Numbers(value);
                if (n == null || n.Length != 2) return false;
                result = new Point(n[0], n[1]);
                return true;
            }
            if (type == typeof(Size))
            {
                var n = Numbers(value);
                if (n == null || n.Length != 2) return false;
                result = new Size(n[0], n[1]);
                return true;
            }
            if (type == typeof(LayoutOptions))
            {
                var name = value.StartsWith("LayoutOptions.", StringComparison.Ordinal) ? value.Substring(14) : value;
                var field = typeof(LayoutOptions).GetField(name, BindingFlags.Public | BindingFlags.Static);
                if (field == null) return false;
                result = field.GetValue(null);
                return true;
            }
            if (type == typeof(GridLength))
            {
                if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)) { result = GridLength.Auto; return true; }
                if (value.EndsWith("*", StringComparison.Ordinal))
                {
                    var factor = value.Substring(0, value.Length - 1);
                    double star = 1;
                    if (factor.Length > 0 && !double.TryParse(factor, NumberStyles.Float, culture, out star)) return false;
                    result = new GridLength(star, GridUnitType.Star);
                    return true;
                }
                if (double.TryParse(value, NumberStyles.Float, culture, out var absolute)) { result = new GridLength(absolute); return true; }
                return false;
            }
            if (type == typeof(RowDefinitionCollection))
            {
                var rows = new RowDefinitionCollection();
                foreach (var part in value.Split(','))
                {
                    if (!TryFromString(part, typeof(GridLength), out var length)) return false;
                    rows.Add(new RowDefinition { Height = (GridLength)length });
                }
                result = rows;
                return true;
            }
            if (type == typeof(ColumnDefinitionCollection))
            {
                var columns = new ColumnDefinitionCollection();
                foreach (var part in value.Split(','))
                {
                    if (!TryFromString(part, typeof(GridLength), out var length)) return false;
                    columns.Add(new ColumnDefinition { Width = (GridLength)length });
                }
                result = columns;
                return true;
            }
            if (type == typeof(Keyboard))
            {
                // Only a bare property name such as "Email" is found here. Forms's
                // KeyboardTypeConverter also accepts the "Keyboard.Email" form, which fails in
                // this stub.
                var property = typeof(Keyboard).GetProperty(value, BindingFlags.Public | BindingFlags.Static);
                if (property == null) return false;
                result = property.GetValue(null);
                return true;
            }
            // Every text becomes a file source here. Forms's ImageSourceConverter makes a
            // UriImageSource for an absolute URI whose scheme is not file, and a file source only
            // otherwise.
            if (type == typeof(ImageSource)) { result = ImageSource.FromFile(value); return true; }
            if (type == typeof(WebViewSource)) { result = new UrlWebViewSource { Url = value }; return true; }
            if (type == typeof(Type))
            {
                result = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(value, false)).FirstOrDefault(t => t != null);
                return result != null;
            }
            return false;
        }

        static double[] Numbers(string text)
        {
            var parts = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                    return null;
            return result;
        }

        // A public instance property by name, the most derived one where a property is hidden with 'new'.
        public static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var info = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (info != null) return info;
            }
            return null;
        }
    }
}
