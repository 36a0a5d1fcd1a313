// Part of the Xamarin.Forms stand-in (Xamarin.Forms.Xaml): builds an element tree from XAML at run time, as
// the generated InitializeComponent asks: elements from the Forms namespace and clr-namespace:s, attributes
// with the Forms type conversions, property elements, attached properties, event handlers of the x:Class,
// {Binding}, {StaticResource}, {x:Static}, {x:Null}, {x:Type}, {x:Reference}, OnPlatform, x:Name, x:Key,
// x:TypeArguments and DataTemplate content made for each item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    sealed class XamlLoader
    {
        const string FormsNamespace = "http://xamarin.com/schemas/2014/forms";
        const string XNamespace2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string XNamespace2006 = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        readonly object root;
        readonly Assembly localAssembly;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();

        XamlLoader(object root, Assembly localAssembly)
        {
            this.root = root;
            this.localAssembly = localAssembly;
        }

        public static void Load(object view, Type callingType)
        {
            Load(view, ReadEmbeddedXaml(callingType), callingType.Assembly);
        }

        public static void Load(object view, string xaml, Assembly localAssembly)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                throw new XamlParseException(ex.Message, null, ex);
            }
            var loader = new XamlLoader(view, localAssembly);
            if (view is Element element) element.NameScope = loader.names;
            loader.Populate(view, document.Root, new List<object> { view });
        }

        static string ReadEmbeddedXaml(Type callingType)
        {
            var assembly = callingType.Assembly;
            var id = assembly.GetCustomAttributes<XamlResourceIdAttribute>().FirstOrDefault(a => a.Type == callingType)?.ResourceId;
            if (id == null)
                throw new XamlParseException($"No embedded XAML found for {callingType.FullName} (no XamlResourceId for it in {assembly.GetName().Name}).");
            using (var stream = assembly.GetManifestResourceStream(id))
            {
                if (stream == null) throw new XamlParseException($"The embedded resource {id} of {assembly.GetName().Name} is missing.");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        // ---- elements ----

        void Populate(object target, XElement element, List<object> ancestors, ICollection<string> consumed = null)
        {
            var attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration && (consumed == null || !consumed.Contains(a.Name.LocalName))).ToList();
            // a Setter's Value is converted by the type of its Property, so Property goes first
            attributes = attributes.OrderBy(a => target is Setter && a.Name.LocalName == "Value" ? 1 : 0).ToList();
            foreach (var attribute in attributes)
            {
                if (IsXamlNamespace(attribute.Name.Namespace))
                {
                    if (attribute.Name.LocalName == "Name") RegisterName(attribute.Value, target, attribute);
                    continue;
                }
                ApplyAttribute(target, element, attribute, ancestors);
            }

            foreach (var node in element.Nodes())
            {
                if (node is XElement child)
                {
                    if (child.Name.LocalName.Contains('.'))
                        ApplyPropertyElement(target, element, child, ancestors);
                    else
                    {
                        var value = CreateValue(child, ancestors);
                        AddContent(target, value, Key(child), child, ancestors);
                    }
                }
                else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                {
                    SetContentText(target, text.Value.Trim(), text);
                }
            }
        }

        object CreateValue(XElement element, List<object> ancestors)
        {
            var ns = element.Name.NamespaceName;
            var name = element.Name.LocalName;

            if (IsXamlNamespace(element.Name.Namespace))
            {
                switch (name)
                {
                    case "Null": return null;
                    case "Type": return ResolveTypeName(Attribute(element, "TypeName") ?? element.Value.Trim(), element);
                    case "Static": return StaticMember(Attribute(element, "Member"), element);
                    case "Reference": return Reference(Attribute(element, "Name"), element);
                    case "Array":
                    {
                        var itemType = ResolveTypeName(Attribute(element, "Type"), element);
                        var items = element.Elements().Select(e => CreateValue(e, ancestors)).ToList();
                        var array = Array.CreateInstance(itemType, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], itemType, element), i);
                        return array;
                    }
                }
            }

            var type = ResolveType(element.Name.Namespace, name, element);
            if (type == typeof(DataTemplate))
            {
                var content = element.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains('.'));
                var snapshot = ancestors.ToList();
                return new DataTemplate(() => content == null ? null : new XamlLoader(root, localAssembly).LoadTemplate(content, snapshot));
            }

            bool simple = type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsValueType || type == typeof(Uri);
            if (simple && !element.HasElements && (type == typeof(string) || element.Value.Trim().Length > 0))
                return Convert(type == typeof(string) ? element.Value : element.Value.Trim(), type, element);

            object instance = Instantiate(type, element, out var consumed);
            var inner = ancestors.ToList();
            inner.Add(instance);
            Populate(instance, element, inner, consumed);
            return instance;
        }

        object LoadTemplate(XElement content, List<object> ancestors)
        {
            var value = CreateValue(content, ancestors);
            if (value is Element element) element.NameScope = names;
            return value;
        }

        object Instantiate(Type type, XElement element, out ICollection<string> consumed)
        {
            consumed = new List<string>();
            if (type.IsAbstract || type.IsInterface) throw Error($"Cannot create an instance of {type.FullName}", element);
            var parameterless = type.GetConstructor(Type.EmptyTypes);
            if (parameterless != null) return parameterless.Invoke(null);
            // a type made from its attributes, like Style(TargetType)
            foreach (var constructor in type.GetConstructors())
            {
                var parameters = constructor.GetParameters();
                var values = new object[parameters.Length];
                bool all = true;
                for (int i = 0; i < parameters.Length && all; i++)
                {
                    var attribute = element.Attributes().FirstOrDefault(a => !a.IsNamespaceDeclaration && string.Equals(a.Name.LocalName, parameters[i].Name, StringComparison.OrdinalIgnoreCase));
                    if (attribute == null) all = false;
                    else values[i] = parameters[i].ParameterType == typeof(Type) ? ResolveTypeName(attribute.Value, element) : Convert(attribute.Value, parameters[i].ParameterType, attribute);
                }
                if (!all) continue;
                foreach (var parameter in parameters) consumed.Add(element.Attributes().First(a => string.Equals(a.Name.LocalName, parameter.Name, StringComparison.OrdinalIgnoreCase)).Name.LocalName);
                return constructor.Invoke(values);
            }
            throw Error($"{type.FullName} has no constructor the XAML can call", element);
        }

        // ---- attributes and property elements ----

        void ApplyAttribute(object target, XElement element, XAttribute attribute, List<object> ancestors)
        {
            var name = attribute.Name.LocalName;
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType(attribute.Name.Namespace == XNamespace.None ? element.GetDefaultNamespace() : attribute.Name.Namespace, name.Substring(0, dot), element);
                SetMember(target, owner, name.Substring(dot + 1), attribute.Value, attribute, ancestors);
                return;
            }

            var type = target.GetType();
            var eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                ConnectHandler(target, eventInfo, attribute.Value, attribute);
                return;
            }
            SetMember(target, type, name, attribute.Value, attribute, ancestors);
        }

        void SetMember(object target, Type owner, string name, object value, IXmlLineInfo where, List<object> ancestors)
        {
            var targetType = target.GetType();
            PropertyInfo property = owner.IsAssignableFrom(targetType) ? ValueConversion.FindProperty(targetType, name) : null;
            var bindable = FindBindableProperty(owner.IsAssignableFrom(targetType) ? targetType : owner, name);
            if (property == null && bindable == null)
                throw Error($"No property, bindable property, or event found for '{name}' on {targetType.Name}", where);
            var propertyType = bindable?.ReturnType ?? property.PropertyType;

            if (value is string text)
            {
                var trimmed = text.Trim();
                if (trimmed.StartsWith("{", StringComparison.Ordinal) && !trimmed.StartsWith("{}", StringComparison.Ordinal))
                    value = MarkupExtension(trimmed, where as XObject, propertyType, ancestors);
                else if (trimmed.StartsWith("{}", StringComparison.Ordinal))
                    value = text.Substring(text.IndexOf("{}", StringComparison.Ordinal) + 2);
                else if (target is Setter && name == "Property")
                    value = SetterProperty(trimmed, where as XObject, ancestors);
                else if (target is Setter setter && name == "Value" && setter.Property != null)
                    value = Convert(text, setter.Property.ReturnType, where, setter.Property.PropertyName);
                else
                    value = Convert(text, propertyType, where, name);
            }

            if (value is BindingBase binding && propertyType != typeof(BindingBase) && !typeof(BindingBase).IsAssignableFrom(propertyType))
            {
                if (bindable == null || !(target is BindableObject bindableTarget))
                    throw Error($"Cannot bind '{name}' of {targetType.Name}: it is not a bindable property", where);
                bindableTarget.SetBinding(bindable, binding);
                return;
            }

            value = Convert(value, propertyType, where);
            if (bindable != null && target is BindableObject bindableObject && (property == null || property.SetMethod == null || !property.SetMethod.IsPublic || bindable.IsAttached))
            {
                bindableObject.SetValue(bindable, value);
                return;
            }
            if (property != null && property.SetMethod != null && property.SetMethod.IsPublic)
            {
                property.SetValue(target, value);
                return;
            }
            if (bindable != null && target is BindableObject other)
            {
                other.SetValue(bindable, value);
                return;
            }
            throw Error($"The property '{name}' of {targetType.Name} cannot be set", where);
        }

        void ApplyPropertyElement(object target, XElement element, XElement propertyElement, List<object> ancestors)
        {
            var full = propertyElement.Name.LocalName;
            int dot = full.IndexOf('.');
            var owner = ResolveType(propertyElement.Name.Namespace, full.Substring(0, dot), propertyElement);
            var name = full.Substring(dot + 1);
            var children = propertyElement.Elements().ToList();

            if (children.Count == 0)
            {
                SetMember(target, owner, name, propertyElement.Value, propertyElement, ancestors);
                return;
            }

            var targetType = target.GetType();
            var property = owner.IsAssignableFrom(targetType) ? ValueConversion.FindProperty(targetType, name) : null;
            var bindable = FindBindableProperty(owner.IsAssignableFrom(targetType) ? targetType : owner, name);
            var propertyType = bindable?.ReturnType ?? property?.PropertyType ?? throw Error($"No property '{name}' on {targetType.Name}", propertyElement);
            object existing = property != null && property.GetMethod != null ? property.GetValue(target) : (bindable != null && target is BindableObject b ? b.GetValue(bindable) : null);

            var inner = ancestors.ToList();
            if (existing is ResourceDictionary || existing is IList) inner.Add(existing);
            var values = children.Select(c => (value: CreateValue(c, inner), key: Key(c), node: c)).ToList();

            if (values.Count == 1 && (values[0].value == null || propertyType.IsInstanceOfType(values[0].value) || !(existing is IList || existing is ResourceDictionary)))
            {
                SetMember(target, owner, name, values[0].value, values[0].node, ancestors);
                return;
            }
            foreach (var (value, key, node) in values)
                AddTo(existing, value, key, node, $"{targetType.Name}.{name}");
        }

        void AddContent(object target, object value, string key, XElement node, List<object> ancestors)
        {
            if (target is ResourceDictionary || target is IList && !(target is Element))
            {
                AddTo(target, value, key, node, target.GetType().Name);
                return;
            }
            var contentProperty = target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            if (contentProperty == null)
                throw Error($"Can not set the content of {target.GetType().Name} as it doesn't have a ContentPropertyAttribute", node);
            var property = ValueConversion.FindProperty(target.GetType(), contentProperty);
            var existing = property?.GetValue(target);
            if ((existing is IList || existing is ResourceDictionary) && !(property.PropertyType.IsInstanceOfType(value) && property.SetMethod != null && property.SetMethod.IsPublic))
                AddTo(existing, value, key, node, $"{target.GetType().Name}.{contentProperty}");
            else
                SetMember(target, target.GetType(), contentProperty, value, node, ancestors);
        }

        void AddTo(object collection, object value, string key, XElement node, string what)
        {
            switch (collection)
            {
                case ResourceDictionary dictionary:
                    if (key != null) dictionary.Add(key, value);
                    else if (value is Style style) dictionary.Add(style);
                    else if (value is ResourceDictionary merged) dictionary.Add(merged);
                    else throw Error("Resources in a ResourceDictionary need an x:Key", node);
                    return;
                case IList list:
                {
                    var itemType = collection.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
                        .Select(i => i.GetGenericArguments()[0]).FirstOrDefault() ?? typeof(object);
                    list.Add(Convert(value, itemType, node));
                    return;
                }
                default:
                    throw Error($"{what} is not a collection", node);
            }
        }

        void SetContentText(object target, string text, IXmlLineInfo where)
        {
            var contentProperty = target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            if (contentProperty == null) throw Error($"{target.GetType().Name} takes no text content", where);
            SetMember(target, target.GetType(), contentProperty, text, where, new List<object>());
        }

        void RegisterName(string name, object value, IXmlLineInfo where)
        {
            if (names.ContainsKey(name)) throw Error($"An element with the name \"{name}\" already exists in this NameScope", where);
            names[name] = value;
            if (value is Element element && element.StyleId == null) element.StyleId = name;
        }

        void ConnectHandler(object target, EventInfo eventInfo, string methodName, IXmlLineInfo where)
        {
            var invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
            var parameterCount = invoke.GetParameters().Length;
            MethodInfo method = null;
            for (var type = root.GetType(); type != null && method == null; type = type.BaseType)
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameterCount);
            Delegate handler = null;
            if (method != null)
            {
                handler = method.IsStatic
                    ? Delegate.CreateDelegate(eventInfo.EventHandlerType, method, false)
                    : Delegate.CreateDelegate(eventInfo.EventHandlerType, root, method, false);
            }
            if (handler == null)
                throw Error($"No method {methodName} with correct signature found on type {root.GetType()}", where);
            eventInfo.AddEventHandler(target, handler);
        }

        // ---- markup extensions ----

        object MarkupExtension(string text, XObject where, Type propertyType, List<object> ancestors)
        {
            var body = text.Trim();
            if (!body.StartsWith("{", StringComparison.Ordinal) || !body.EndsWith("}", StringComparison.Ordinal))
                throw Error($"Malformed markup extension {text}", where);
            body = body.Substring(1, body.Length - 2).Trim();
            int space = body.IndexOfAny(new[] { ' ', ',' });
            var name = space < 0 ? body : body.Substring(0, space);
            var rest = space < 0 ? "" : body.Substring(space).Trim().TrimStart(',').Trim();
            var positional = new List<string>();
            var named = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in SplitArguments(rest))
            {
                int equals = TopLevelIndexOf(part, '=');
                if (equals > 0) named[part.Substring(0, equals).Trim()] = Unquote(part.Substring(equals + 1).Trim());
                else positional.Add(Unquote(part.Trim()));
            }
            var context = where as XElement ?? where?.Parent;
            object Arg(string key, int position = -1) =>
                named.TryGetValue(key, out var v) ? v : position >= 0 && position < positional.Count ? positional[position] : null;
            object Nested(object raw, Type type) =>
                raw is string s && s.StartsWith("{", StringComparison.Ordinal) ? MarkupExtension(s, where, type, ancestors) : raw;

            switch (StripPrefix(name, context, out bool xaml))
            {
                case "Binding":
                {
                    // Only Path, Mode, Converter, ConverterParameter, StringFormat and Source are
                    // read. Other Binding settings that Xamarin.Forms accepts, such as
                    // FallbackValue and TargetNullValue, are silently dropped.
                    var binding = new Binding((string)Arg("Path", 0) ?? ".");
                    if (Arg("Mode") is string mode) binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), mode, true);
                    if (Arg("Converter") != null) binding.Converter = (IValueConverter)Nested(Arg("Converter"), typeof(IValueConverter));
                    if (Arg("ConverterParameter") != null) binding.ConverterParameter = Nested(Arg("ConverterParameter"), typeof(object));
                    if (Arg("StringFormat") is string format) binding.StringFormat = format;
                    if (Arg("Source") != null) binding.Source = Nested(Arg("Source"), typeof(object));
                    return binding;
                }
                case "StaticResource":
                // DynamicResource is looked up once, like StaticResource, and throws when the key
                // is missing. In Xamarin.Forms it stays linked to the key and picks up later
                // changes to the resource.
                case "DynamicResource":
                    return Resource((string)Arg("Key", 0), where, ancestors);
                case "Static":
                    return StaticMember((string)Arg("Member", 0), context);
                case "Null":
                    return null;
                case "Type":
                    return ResolveTypeName((string)Arg("TypeName", 0), context);
                case "Reference":
                    return Reference((string)Arg("Name", 0), where);
                case "OnPlatform":
                {
                    var chosen = Arg(Device.RuntimePlatform) ?? Arg("Default");
                    return chosen == null ? null : Convert(Nested(chosen, propertyType), propertyType, where);
                }
                default:
                    // Only the extensions named above are known here. For any other name,
                    // Xamarin.Forms would also create a custom markup extension class.
                    throw Error($"Unknown markup extension {{{name}}}", where);
            }
        }

        string StripPrefix(string name, XElement context, out bool xaml)
        {
            xaml = false;
            int colon = name.IndexOf(':');
            if (colon < 0) return name;
            xaml = IsXamlNamespace(context?.GetNamespaceOfPrefix(name.Substring(0, colon)));
            return name.Substring(colon + 1);
        }

        object Resource(string key, XObject where, List<object> ancestors)
        {
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                switch (ancestors[i])
                {
                    case ResourceDictionary dictionary when dictionary.TryGetValue(key, out var found):
                        return found;
                    case VisualElement visual when visual.HasResources && visual.Resources.TryGetValue(key, out var found):
                        return found;
                    case Application application when application.Resources.TryGetValue(key, out var found):
                        return found;
                }
            }
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var fromApplication))
                return fromApplication;
            throw Error($"StaticResource not found for key {key}", where);
        }

        object Reference(string name, XObject where)
        {
            if (names.TryGetValue(name, out var found)) return found;
            throw Error($"Can not find the object referenced by `{name}`", where);
        }

        object StaticMember(string member, XElement context)
        {
            int dot = member.LastIndexOf('.');
            var type = ResolveTypeName(member.Substring(0, dot), context);
            var name = member.Substring(dot + 1);
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (field != null) return field.GetValue(null);
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (property != null) return property.GetValue(null);
            throw Error($"No static member {member}", context);
        }

        BindableProperty SetterProperty(string text, XObject where, List<object> ancestors)
        {
            var context = where as XElement ?? where?.Parent;
            int dot = text.IndexOf('.');
            Type owner;
            string name;
            if (dot > 0)
            {
                owner = ResolveTypeName(text.Substring(0, dot), context);
                name = text.Substring(dot + 1);
            }
            else
            {
                owner = ancestors.OfType<Style>().LastOrDefault()?.TargetType ?? throw Error($"A Setter outside a Style can't resolve {text}", where);
                name = text;
            }
            return FindBindableProperty(owner, name) ?? throw Error($"No bindable property {text} on {owner.Name}", where);
        }

        static IEnumerable<string> SplitArguments(string text)
        {
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '{') depth++;
                else if (c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (start < text.Length && text.Substring(start).Trim().Length > 0) yield return text.Substring(start);
        }

        static int TopLevelIndexOf(string text, char wanted)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}') depth--;
                else if (text[i] == wanted && depth == 0) return i;
            }
            return -1;
        }

        static string Unquote(string text) =>
            text.Length >= 2 && (text[0] == '\'' && text[text.Length - 1] == '\'' || text[0] == '"' && text[text.Length - 1] == '"') ? text.Substring(1, text.Length - 2) : text;

        // ---- types and values ----

        static bool IsXamlNamespace(XNamespace ns) => ns != null && (ns.NamespaceName == XNamespace2009 || ns.NamespaceName == XNamespace2006);

        static string Key(XElement element) =>
            element.Attributes().FirstOrDefault(a => IsXamlNamespace(a.Name.Namespace) && a.Name.LocalName == "Key")?.Value;

        static string Attribute(XElement element, string name) => element.Attribute(name)?.Value;

        static BindableProperty FindBindableProperty(Type type, string name)
        {
            var field = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field?.GetValue(null) as BindableProperty;
        }

        object Convert(object value, Type type, IXmlLineInfo where, string propertyName = null)
        {
            if (value is string text && propertyName == "FontSize" && (type == typeof(double) || type == typeof(float)) &&
                Enum.TryParse(text.Trim(), true, out NamedSize named) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return System.Convert.ChangeType(Device.GetNamedSize(named, typeof(Label)), type);
            if (value is string list && type == typeof(IList<string>))
                return list.Split(',').Select(s => s.Trim()).ToList();
            try
            {
                if (ValueConversion.TryConvert(value, type, out var result)) return result;
            }
            catch (Exception ex) when (!(ex is XamlParseException))
            {
                throw Error($"Cannot convert \"{value}\" into {type.FullName}: {ex.Message}", where, ex);
            }
            throw Error($"Cannot convert \"{value}\" into {type.FullName}", where);
        }

        Type ResolveTypeName(string qualified, XElement context)
        {
            if (qualified == null) throw Error("A type name is missing", context);
            int colon = qualified.IndexOf(':');
            var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            if (ns == null) throw Error($"Undeclared prefix in {qualified}", context);
            return ResolveType(ns, colon < 0 ? qualified : qualified.Substring(colon + 1), context);
        }

        Type ResolveType(XNamespace ns, string name, XElement context)
        {
            var arguments = context?.Attributes().FirstOrDefault(a => IsXamlNamespace(a.Name.Namespace) && a.Name.LocalName == "TypeArguments" && a.Parent.Name.LocalName == name)?.Value;
            Type found = FindType(ns.NamespaceName, name, arguments == null ? 0 : arguments.Split(',').Length);
            if (found == null) throw Error($"Type {name} not found in xmlns {ns.NamespaceName}", context);
            if (arguments != null)
                found = found.MakeGenericType(arguments.Split(',').Select(a => ResolveTypeName(a.Trim(), context)).ToArray());
            return found;
        }

        Type FindType(string xmlns, string name, int genericArity)
        {
            if (xmlns == XNamespace2009 || xmlns == XNamespace2006)
            {
                switch (name)
                {
                    case "String": return typeof(string);
                    case "Boolean": return typeof(bool);
                    case "Int32": return typeof(int);
                    case "Int64": return typeof(long);
                    case "Double": return typeof(double);
                    case "Single": return typeof(float);
                    case "Decimal": return typeof(decimal);
                    case "Char": return typeof(char);
                    case "Byte": return typeof(byte);
                    case "Object": return typeof(object);
                    case "TimeSpan": return typeof(TimeSpan);
                    case "DateTime": return typeof(DateTime);
                    case "Uri": return typeof(Uri);
                    default: return null;
                }
            }
            string clrNamespace, assemblyName = null;
            if (xmlns == FormsNamespace) clrNamespace = "Xamarin.Forms";
            else if (xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal) || xmlns.StartsWith("using:", StringComparison.Ordinal))
            {
                var parts = xmlns.Substring(xmlns.IndexOf(':') + 1).Split(';');
                clrNamespace = parts[0].Trim();
                foreach (var part in parts.Skip(1))
                    if (part.Trim().StartsWith("assembly=", StringComparison.Ordinal)) assemblyName = part.Trim().Substring(9);
            }
            else return null;

            var fullName = clrNamespace + "." + name + (genericArity > 0 ? "`" + genericArity : "");
            var cacheKey = fullName + "," + assemblyName + "," + localAssembly?.FullName;
            lock (typeCache)
                if (typeCache.TryGetValue(cacheKey, out var cached)) return cached;

            var candidates = new List<Assembly>();
            if (assemblyName != null)
            {
                try
                {
                    candidates.Add(Assembly.Load(new AssemblyName(assemblyName)));
                }
                catch (IOException)
                {
                    // the named assembly may be a stand-in built into another one: look in those already loaded
                }
            }
            if (localAssembly != null) candidates.Add(localAssembly);
            candidates.Add(typeof(XamlLoader).Assembly);
            candidates.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            var type = candidates.Where(a => !a.IsDynamic).Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
            if (type != null)
                lock (typeCache) typeCache[cacheKey] = type;
            return type;
        }

        static XamlParseException Error(string message, IXmlLineInfo where, Exception inner = null) =>
            new XamlParseException(message, where != null && where.HasLineInfo() ? where : null, inner);

        static XamlParseException Error(string message, XObject where, Exception inner = null) => Error(message, (IXmlLineInfo)where, inner);
    }
}
