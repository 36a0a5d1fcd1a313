// Stand-in for Xamarin.Forms bindings (Xamarin.Forms.Core): Binding with a dotted path, mode, converter and
// string format, kept live through INotifyPropertyChanged on every object along the path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource,
        OneTime
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding()
        {
        }

        /// <summary>
        /// A null or empty path is accepted and then binds to the source itself, where
        /// Xamarin.Forms throws ArgumentNullException or ArgumentException.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }
}

namespace Xamarin.Forms.Internals
{
    // One binding applied to one target property: reads the source path, listens to every step of it, and
    // (TwoWay/OneWayToSource) writes the target's value back to the last step.
    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly string[] parts;
        readonly List<(INotifyPropertyChanged source, PropertyChangedEventHandler handler)> listening =
            new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        object lastHolder;
        string lastPart;
        bool applying;
        bool detached;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
            var path = (binding.Path ?? "").Trim();
            parts = path.Length == 0 || path == Binding.SelfPath ? new string[0] : path.Split('.');
        }

        public bool HasOwnSource => binding.Source != null;

        BindingMode Mode => binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;

        public void Detach()
        {
            detached = true;
            StopListening();
        }

        public void Apply()
        {
            if (detached) return;
            StopListening();
            var mode = Mode;
            object current = binding.Source ?? target.BindingContext;
            lastHolder = null;
            lastPart = null;
            bool resolved = current != null;
            for (int i = 0; i < parts.Length && resolved; i++)
            {
                var part = parts[i].Trim();
                if (mode != BindingMode.OneTime && current is INotifyPropertyChanged notifying)
                    Listen(notifying, part);
                if (i == parts.Length - 1)
                {
                    lastHolder = current;
                    lastPart = part;
                }
                resolved = TryRead(current, part, out current);
                if (resolved && current == null && i < parts.Length - 1) resolved = false;
            }

            if (mode == BindingMode.OneWayToSource)
            {
                TargetValueChanged(target.GetValue(property));
                return;
            }

            object value;
            // An unresolved path gives the property's default value. This stub has no
            // FallbackValue, which Xamarin.Forms would use here instead.
            if (!resolved)
                value = property.DefaultValue;
            else
            {
                value = current;
                if (binding.Converter != null)
                    value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
                if (binding.StringFormat != null && value != null)
                    value = string.Format(binding.StringFormat, value);
                if (!ValueConversion.TryConvert(value, property.ReturnType, out value))
                    return; // a binding whose value doesn't fit leaves the target as it is
            }
            applying = true;
            try
            {
                target.SetValueCore(property, value, BindableObject.ValueOrigin.Binding);
            }
            finally
            {
                applying = false;
            }
        }

        public void TargetValueChanged(object value)
        {
            if (applying || detached) return;
            var mode = Mode;
            if (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource) return;
            if (lastHolder == null || lastPart == null) return;
            var info = ValueConversion.FindProperty(lastHolder.GetType(), lastPart);
            if (info == null || !info.CanWrite) return;
            if (binding.Converter != null)
                value = binding.Converter.ConvertBack(value, info.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (!ValueConversion.TryConvert(value, info.PropertyType, out value)) return;
            applying = true;
            try
            {
                info.SetValue(lastHolder, value);
            }
            finally
            {
                applying = false;
            }
        }

        void Listen(INotifyPropertyChanged source, string part)
        {
            var name = part;
            int bracket = name.IndexOf('[');
            if (bracket >= 0) name = name.Substring(0, bracket);
            PropertyChangedEventHandler handler = (sender, e) =>
            {
                if (applying) return;
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name || (bracket >= 0 && e.PropertyName == "Item[]"))
                    Apply();
            };
            // This is a strong subscription, so the source keeps this expression and its target
            // alive until Apply or Detach unhooks it, whereas Xamarin.Forms listens through weak
            // proxies.
            source.PropertyChanged += handler;
            listening.Add((source, handler));
        }

        void StopListening()
        {
            foreach (var (source, handler) in listening)
                source.PropertyChanged -= handler;
            listening.Clear();
        }

        static bool TryRead(object holder, string part, out object value)
        {
            value = null;
            string name = part;
            string index = null;
            int bracket = part.IndexOf('[');
            if (bracket >= 0)
            {
                name = part.Substring(0, bracket);
                index = part.Substring(bracket + 1).TrimEnd(']');
            }
            object current = holder;
            if (name.Length > 0)
            {
                var info = ValueConversion.FindProperty(holder.GetType(), name);
                if (info == null || info.GetMethod == null) return false;
                current = info.GetValue(holder);
            }
            if (index != null)
            {
                if (current is IList list && int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    if (i < 0 || i >= list.Count) return false;
                    current = list[i];
                }
                else if (current is IDictionary dictionary)
                    current = dictionary.Contains(index) ? dictionary[index] : null;
                else
                    return false;
            }
            value = current;
            return true;
        }
    }
}
