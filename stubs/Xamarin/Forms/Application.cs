// Stand-in for Xamarin.Forms Application, ResourceDictionary, Style and Setter (Xamarin.Forms.Core): the
// current application with its MainPage, resources and lifecycle (OnStart/OnSleep/OnResume, sent by the host),
// and styles whose setters give values under the ones set on the element itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;
        /// <summary>
        /// Starts empty on every run, whereas Xamarin.Forms fills Properties with what an earlier
        /// run saved.
        /// </summary>
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get => current;
            set => current = value;
        }

        public Page MainPage
        {
            get => mainPage;
            set
            {
                if (value == mainPage) return;
                if (mainPage != null) OnChildRemoved(mainPage);
                mainPage = value;
                if (mainPage != null) OnChildAdded(mainPage);
                OnPropertyChanged();
                PageVisibility.RefreshSoon();
            }
        }

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        public IDictionary<string, object> Properties => properties;

        /// <summary>
        /// Returns a completed task without writing anything, unlike Xamarin.Forms, which saves
        /// Properties to the app's storage, so nothing put there outlives the process.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;

        internal override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };

        // set by the host once the platform shows the application
        internal bool IsAttached { get; set; }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        // called by the platform (the activity's OnStart/OnPause/OnResume)
        public void SendStart() => OnStart();
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();
    }

    public sealed class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly List<ResourceDictionary> merged = new List<ResourceDictionary>();

        public ICollection<ResourceDictionary> MergedDictionaries => merged;
        public int Count => values.Count;
        public ICollection<string> Keys => values.Keys;
        public ICollection<object> Values => values.Values;

        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out var value)) return value;
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set => values[index] = value;
        }

        public void Add(string key, object value)
        {
            if (values.ContainsKey(key)) throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
            values.Add(key, value);
        }

        // an implicit style, keyed by its target type
        public void Add(Style implicitStyle) => Add(implicitStyle.TargetType.FullName, implicitStyle);

        public void Add(ResourceDictionary mergedResourceDictionary) => merged.Add(mergedResourceDictionary);

        public bool ContainsKey(string key) => TryGetValue(key, out _);

        public bool Remove(string key) => values.Remove(key);

        public void Clear() => values.Clear();

        public bool TryGetValue(string key, out object value)
        {
            if (values.TryGetValue(key, out value)) return true;
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        readonly List<Setter> setters = new List<Setter>();

        public Style(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
        }

        public Type TargetType { get; }
        public Style BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string Class { get; set; }
        public IList<Setter> Setters => setters;

        /// <summary>
        /// Only setters are applied, BasedOn's first so that this style's own setters win. A
        /// Xamarin.Forms Style also attaches its Triggers and Behaviors, and Apply here does not
        /// read ApplyToDerivedTypes, CanCascade or Class.
        /// </summary>
        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            foreach (var setter in setters)
                if (setter.Property != null)
                    target.SetStyleValue(setter.Property, setter.Value);
        }

        internal void UnApply(BindableObject target)
        {
            foreach (var setter in setters)
                if (setter.Property != null)
                    target.ClearStyleValue(setter.Property);
            BasedOn?.UnApply(target);
        }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }
}
