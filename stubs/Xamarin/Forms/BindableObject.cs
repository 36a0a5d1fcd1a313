// Stand-in for Xamarin.Forms BindableObject (Xamarin.Forms.Core): values kept per BindableProperty
// (a local value over a style value over the default), bindings to the BindingContext, and
// PropertyChanged raised when an effective value changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (bindable, oldValue, newValue) => bindable.BindingContextValueChanged());

        sealed class Slot
        {
            public object Local;
            public bool HasLocal;
            public object FromStyle;
            public bool HasStyle;
            public object Default;
            public bool HasDefault;
            public BindingExpression Binding;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        bool bindingContextSetLocally;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            Slot slot;
            lock (slots)
            {
                slots.TryGetValue(property, out slot);
                if (slot != null)
                {
                    if (slot.HasLocal) return slot.Local;
                    if (slot.HasStyle) return slot.FromStyle;
                    if (slot.HasDefault) return slot.Default;
                }
                if (property.DefaultValueCreator == null) return property.DefaultValue;
                slot = SlotFor(property);
                slot.Default = property.DefaultValueCreator(this);
                slot.HasDefault = true;
                return slot.Default;
            }
        }

        /// <summary>
        /// There is no read-only check, so this stub stores the value where Xamarin.Forms throws
        /// InvalidOperationException for a read-only property.
        /// </summary>
        public void SetValue(BindableProperty property, object value) => SetValueCore(property, value, ValueOrigin.Local);

        public void ClearValue(BindableProperty property)
        {
            var old = GetValue(property);
            lock (slots)
            {
                var slot = SlotFor(property);
                slot.HasLocal = false;
                slot.Local = null;
            }
            Changed(property, old, GetValue(property));
        }

        public bool IsSet(BindableProperty property)
        {
            lock (slots) return slots.TryGetValue(property, out var slot) && (slot.HasLocal || slot.HasStyle);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            BindingExpression expression;
            lock (slots)
            {
                var slot = SlotFor(targetProperty);
                slot.Binding?.Detach();
                // Only a Binding is accepted, and any other BindingBase fails this cast with
                // InvalidCastException, whereas Xamarin.Forms takes any BindingBase.
                expression = new BindingExpression(this, targetProperty, (Binding)binding);
                slot.Binding = expression;
            }
            expression.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            lock (slots)
            {
                if (slots.TryGetValue(property, out var slot) && slot.Binding != null)
                {
                    slot.Binding.Detach();
                    slot.Binding = null;
                }
            }
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null || bindable.bindingContextSetLocally) return;
            bindable.SetValueCore(BindingContextProperty, value, ValueOrigin.Inherited);
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

        internal enum ValueOrigin { Local, Style, Binding, Inherited }

        internal void SetValueCore(BindableProperty property, object value, ValueOrigin origin)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (!ValueConversion.TryConvert(value, property.ReturnType, out var converted))
                throw new ArgumentException($"Value {value} is not valid for {property}", nameof(value));
            value = converted;
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException($"Value {value} is an invalid value for {property}", nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);

            var old = GetValue(property);
            BindingExpression binding;
            lock (slots)
            {
                var slot = SlotFor(property);
                if (origin == ValueOrigin.Style)
                {
                    slot.FromStyle = value;
                    slot.HasStyle = true;
                }
                else
                {
                    slot.Local = value;
                    slot.HasLocal = true;
                }
                binding = slot.Binding;
            }
            if (property == BindingContextProperty && origin == ValueOrigin.Local)
                bindingContextSetLocally = true;
            var now = GetValue(property);
            if (!Equals(old, now))
            {
                // The property's PropertyChanging callback and the object's PropertyChanging event
                // run here after the new value is already stored, so GetValue inside them returns
                // the new value. Xamarin.Forms raises them before storing it.
                property.PropertyChanging?.Invoke(this, old, now);
                Changed(property, old, now);
            }
            if (binding != null && (origin == ValueOrigin.Local || origin == ValueOrigin.Inherited))
                binding.TargetValueChanged(now);
        }

        internal void SetStyleValue(BindableProperty property, object value) => SetValueCore(property, value, ValueOrigin.Style);

        internal void ClearStyleValue(BindableProperty property)
        {
            var old = GetValue(property);
            lock (slots)
            {
                if (!slots.TryGetValue(property, out var slot)) return;
                slot.HasStyle = false;
                slot.FromStyle = null;
            }
            Changed(property, old, GetValue(property));
        }

        void Changed(BindableProperty property, object old, object now)
        {
            if (Equals(old, now)) return;
            OnPropertyChanging(property.PropertyName);
            property.PropertyChanged?.Invoke(this, old, now);
            OnPropertyChanged(property.PropertyName);
        }

        void BindingContextValueChanged()
        {
            List<BindingExpression> toApply = new List<BindingExpression>();
            lock (slots)
            {
                foreach (var slot in slots.Values)
                    if (slot.Binding != null && !slot.Binding.HasOwnSource)
                        toApply.Add(slot.Binding);
            }
            foreach (var expression in toApply)
                expression.Apply();
            OnBindingContextChanged();
        }

        Slot SlotFor(BindableProperty property)
        {
            if (!slots.TryGetValue(property, out var slot))
            {
                slot = new Slot();
                slots[property] = slot;
            }
            return slot;
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        }
    }
}
