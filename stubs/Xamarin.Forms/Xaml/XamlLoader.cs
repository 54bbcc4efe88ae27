// Part of the Xamarin.Forms stand-in: the XAML loader behind Extensions.LoadFromXaml (reflection-based, at run time).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        /// <summary>Finds the XAML of callingType through its XamlResourceId attribute and fills view from it.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            Assembly assembly = callingType.Assembly;
            XamlResourceIdAttribute id = assembly.GetCustomAttributes<XamlResourceIdAttribute>().FirstOrDefault(a => a.Type == callingType)
                ?? throw new XamlParseException($"No XAML is declared for {callingType.FullName} (XamlResourceId).");
            XamlLoader.Load(view, XamlLoader.ReadResource(assembly, id.ResourceId, id.Path), id.Path, assembly);
            return view;
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.Load(view, xaml, "(xaml)", view.GetType().Assembly);
            return view;
        }
    }

    internal sealed class XamlLoader
    {
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        static readonly XNamespace XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly object Unset = new object();
        static readonly HashSet<Assembly> referencesLoaded = new HashSet<Assembly>();
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        static readonly Dictionary<string, Type> xTypes = new Dictionary<string, Type>
        {
            ["String"] = typeof(string), ["Object"] = typeof(object), ["Boolean"] = typeof(bool), ["Char"] = typeof(char),
            ["Byte"] = typeof(byte), ["Int16"] = typeof(short), ["Int32"] = typeof(int), ["Int64"] = typeof(long),
            ["Single"] = typeof(float), ["Double"] = typeof(double), ["Decimal"] = typeof(decimal), ["TimeSpan"] = typeof(TimeSpan)
        };

        readonly object root;
        readonly string file;
        readonly Assembly assembly;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        readonly List<object> building = new List<object>();
        readonly HashSet<XNamespace> ignored = new HashSet<XNamespace>();

        XamlLoader(object root, string file, Assembly assembly)
        {
            this.root = root;
            this.file = file;
            this.assembly = assembly;
        }

        internal static void Load(object root, string xaml, string file, Assembly assembly)
        {
            EnsureReferencesLoaded(assembly);
            XDocument document;
            try
            {
                document = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                throw new XamlParseException($"{file}: {e.Message}", e);
            }
            var loader = new XamlLoader(root, file, assembly);
            foreach (string prefix in ((string)document.Root.Attribute(XName.Get("Ignorable", "http://schemas.openxmlformats.org/markup-compatibility/2006")) ?? "").Split(' '))
            {
                if (prefix.Length > 0 && document.Root.GetNamespaceOfPrefix(prefix) is XNamespace ns)
                    loader.ignored.Add(ns);
            }
            if (root is Element element)
                element.NameScope = loader.names;
            loader.Fill(root, document.Root);
        }

        internal static string ReadResource(Assembly assembly, string resourceId, string path)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceId)
                ?? throw new XamlParseException($"{path}: the embedded resource '{resourceId}' is missing from {assembly.GetName().Name}."))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>ResourceDictionary Source / SetAndLoadSource: the resource named by the file name; with x:Class, an instance of that class.</summary>
        internal static ResourceDictionary LoadDictionary(string source, string resourcePath, Assembly assembly)
        {
            string fileName = Path.GetFileName(source.Split(';')[0]);
            string xaml = ReadResource(assembly, fileName, resourcePath ?? source);
            string className = (string)XDocument.Parse(xaml).Root.Attribute(XNs + "Class");
            if (className != null)
            {
                Type type = assembly.GetType(className) ?? AllAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null)
                    ?? throw new XamlParseException($"{fileName}: the class {className} is not found.");
                return (ResourceDictionary)Unwrap(() => Activator.CreateInstance(type));
            }
            var dictionary = new ResourceDictionary();
            Load(dictionary, xaml, fileName, assembly);
            return dictionary;
        }

        void Fill(object target, XElement element)
        {
            building.Add(target);
            try
            {
                foreach (XAttribute attribute in element.Attributes())
                    SetAttribute(target, attribute);
                foreach (XNode node in element.Nodes())
                {
                    if (node is XElement child && !ignored.Contains(child.Name.Namespace))
                    {
                        try
                        {
                            if (child.Name.LocalName.Contains('.'))
                                SetPropertyElement(target, child);
                            else
                                AddContent(target, Create(child), child);
                        }
                        catch (Exception e) when (!(e is XamlParseException))
                        {
                            throw Error(child, null, e);
                        }
                    }
                    else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                    {
                        PropertyInfo content = ContentProperty(target.GetType()) ?? throw Error(element, null, new Exception("text is given but the type has no content property"));
                        Assign(target, content, ConvertString(text.Value.Trim(), content.PropertyType, element));
                    }
                }
            }
            finally
            {
                building.RemoveAt(building.Count - 1);
            }
        }

        void SetAttribute(object target, XAttribute attribute)
        {
            XNamespace ns = attribute.Name.Namespace;
            if (attribute.IsNamespaceDeclaration)
                return;
            if (ns == XNs)
            {
                if (attribute.Name.LocalName == "Name")
                    Register(target, attribute.Value);
                // Attributes in the x: namespace other than x:Name are not applied to the target.
                // Create and AddContent read x:TypeArguments and x:Key from the element
                // themselves. As a result, x:FactoryMethod builds nothing here, whereas
                // Xamarin.Forms creates the object by calling that static method.
                return;
            }
            if (ns != XNamespace.None && ns != FormsNs && !ns.NamespaceName.StartsWith("clr-namespace:") && !ns.NamespaceName.StartsWith("using:"))
                return;
            try
            {
                SetMember(target, attribute.Name.LocalName, attribute.Value, attribute.Parent, ns == XNamespace.None ? attribute.Parent.GetDefaultNamespace() : ns);
            }
            catch (Exception e) when (!(e is XamlParseException))
            {
                throw Error(attribute.Parent, attribute.Name.LocalName, e);
            }
        }

        void SetMember(object target, string name, string value, XElement element, XNamespace ownerNs)
        {
            Type type = target.GetType();
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                Type owner = ResolveType(ownerNs, name.Substring(0, dot), element);
                string member = name.Substring(dot + 1);
                if (owner.IsInstanceOfType(target) && FindProperty(type, member) != null)
                    SetMember(target, member, value, element, ownerNs);
                else
                    SetAttached(owner, member, target, t => ProvideValue(value, t, element));
                return;
            }
            EventInfo evt = type.GetEvent(name);
            if (evt != null)
            {
                Hook(target, evt, value);
                return;
            }
            if (target is ResourceDictionary dictionary && name == "Source")
            {
                dictionary.SetAndLoadSource(new Uri(value, UriKind.RelativeOrAbsolute), value, assembly, null);
                return;
            }
            if (target is Style && name == "TargetType")
                return;
            PropertyInfo property = FindProperty(type, name) ?? throw new Exception($"{type.Name} has no property or event named {name}");
            if (target is Setter setter)
            {
                if (name == "Property")
                {
                    setter.Property = SetterProperty(value, element);
                    return;
                }
                if (setter.Property != null && setter.Property.ReturnType != typeof(object))
                {
                    try
                    {
                        setter.Value = ProvideValue(value, setter.Property.ReturnType, element);
                        return;
                    }
                    catch (Exception e) when (!(e is XamlParseException))
                    {
                        // kept as the text it is
                    }
                }
            }
            object result = ProvideValue(value, property.PropertyType, element);
            if (result == Unset)
                return;
            if (result is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(property.PropertyType))
            {
                if (target is BindableObject bindable)
                    bindable.SetBinding(BindableProperty.Find(type, name) ?? BindableProperty.Create(name, property.PropertyType, type), binding);
                return;
            }
            Assign(target, property, result);
        }

        void SetAttached(Type owner, string member, object target, Func<Type, object> valueFor)
        {
            MethodInfo set = owner.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Set" + member && m.GetParameters().Length == 2);
            BindableProperty token = BindableProperty.Find(owner, member);
            Type valueType = set?.GetParameters()[1].ParameterType ?? token?.ReturnType
                ?? throw new Exception($"{owner.Name} has no attached property {member}");
            object value = valueFor(valueType);
            if (value == Unset)
                return;
            if (value is BindingBase binding && token != null)
                ((BindableObject)target).SetBinding(token, binding);
            else if (set != null)
                set.Invoke(null, new[] { target, ConvertValue(value, valueType) });
            else
                ((BindableObject)target).SetValue(token, ConvertValue(value, valueType));
        }

        void SetPropertyElement(object target, XElement child)
        {
            string local = child.Name.LocalName;
            int dot = local.IndexOf('.');
            Type owner = ResolveType(child.Name.Namespace, local.Substring(0, dot), child);
            string member = local.Substring(dot + 1);
            List<XElement> elements = child.Elements().Where(e => !ignored.Contains(e.Name.Namespace)).ToList();
            PropertyInfo property = FindProperty(target.GetType(), member);
            bool attached = property == null || (!owner.IsInstanceOfType(target) && owner.GetMethods().Any(m => m.Name == "Set" + member));
            if (attached)
            {
                SetAttached(owner, member, target, t =>
                {
                    List<object> values = elements.Select(Create).ToList();
                    if (values.Count == 1 && (t.IsInstanceOfType(values[0]) || !typeof(IEnumerable).IsAssignableFrom(t)))
                        return values[0];
                    object collection = Activator.CreateInstance(t);
                    values.ForEach(v => AddToCollection(collection, v));
                    return collection;
                });
                return;
            }
            if (elements.Count == 0)
            {
                if (child.Value.Trim().Length > 0)
                    Assign(target, property, ConvertString(child.Value.Trim(), property.PropertyType, child));
                return;
            }
            foreach (XElement element in elements)
            {
                object value = Create(element);
                if (property.GetValue(target) is ResourceDictionary dictionary && !(value is ResourceDictionary))
                    AddContent(dictionary, value, element);
                else
                    SetOrAdd(target, property, value);
            }
        }

        void AddContent(object parent, object value, XElement child)
        {
            if (value == Unset)
                return;
            if (parent is ResourceDictionary dictionary)
            {
                string key = (string)child.Attribute(XNs + "Key");
                if (key != null)
                    dictionary[key] = value;
                else if (value is Style style)
                    dictionary.Add(style);
                else if (value is ResourceDictionary merged)
                    dictionary.MergedDictionaries.Add(merged);
                else
                    throw new Exception("a resource needs an x:Key");
                return;
            }
            PropertyInfo content = ContentProperty(parent.GetType());
            if (content != null)
                SetOrAdd(parent, content, value);
            else if (!AddToCollection(parent, value))
                throw new Exception($"{parent.GetType().Name} has no content property to take it");
        }

        void SetOrAdd(object target, PropertyInfo property, object value)
        {
            if (value == null || property.PropertyType.IsInstanceOfType(value) || !(property.GetValue(target) is object current) || !AddToCollection(current, value))
                Assign(target, property, value);
        }

        static bool AddToCollection(object collection, object item)
        {
            if (collection is string)
                return false;
            if (collection is IList list && !list.IsFixedSize)
            {
                list.Add(item);
                return true;
            }
            MethodInfo add = collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType.IsInstanceOfType(item));
            add?.Invoke(collection, new[] { item });
            return add != null;
        }

        static void Assign(object target, PropertyInfo property, object value)
        {
            if (!property.CanWrite)
                throw new Exception($"{property.Name} is read-only");
            Unwrap(() =>
            {
                property.SetValue(target, ConvertValue(value, property.PropertyType));
                return null;
            });
        }

        object Create(XElement element)
        {
            XNamespace ns = element.Name.Namespace;
            string local = element.Name.LocalName;
            if (ns == XNs && xTypes.TryGetValue(local, out Type xType))
                return ConvertString(element.Value.Trim(), xType, element);
            Type type = ResolveType(ns, local, element, (string)element.Attribute(XNs + "TypeArguments"));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(OnPlatform<>))
                return PickOnPlatform(element, type.GetGenericArguments()[0]);
            if (type == typeof(DataTemplate))
                return Template(element);
            object created;
            if (type == typeof(Style))
                created = new Style(ResolveTypeName((string)element.Attribute("TargetType"), element));
            else if (type.IsValueType || type == typeof(string))
                return ConvertString(element.Value.Trim(), type, element);
            else
                created = Unwrap(() => Activator.CreateInstance(type));
            Fill(created, element);
            return created;
        }

        /// <summary>OnPlatform elements are replaced by the value for Android (else Default), as Xamarin.Forms does at load time.</summary>
        object PickOnPlatform(XElement element, Type type)
        {
            foreach (XElement on in element.Elements().Where(e => e.Name.LocalName == "On"))
            {
                if (((string)on.Attribute("Platform") ?? "").Split(',').Any(p => p.Trim() == Device.RuntimePlatform))
                {
                    XAttribute value = on.Attribute("Value");
                    return value != null ? ProvideValue(value.Value, type, on) : ConvertValue(Create(on.Elements().First()), type);
                }
            }
            XAttribute fallback = element.Attribute("Default");
            return fallback != null ? ProvideValue(fallback.Value, type, element) : (type.IsValueType ? Activator.CreateInstance(type) : null);
        }

        DataTemplate Template(XElement element)
        {
            XElement content = element.Elements().FirstOrDefault(e => !ignored.Contains(e.Name.Namespace));
            List<object> scope = building.ToList();
            return new DataTemplate(() =>
            {
                if (content == null)
                    return null;
                var loader = new XamlLoader(root, file, assembly);
                loader.building.AddRange(scope);
                foreach (XNamespace ns in ignored)
                    loader.ignored.Add(ns);
                object created = loader.Create(content);
                if (created is Element e)
                    e.NameScope = loader.names;
                return created;
            });
        }

        void Register(object target, string name)
        {
            // A second element with the same x:Name is silently left out, so x:Reference and the
            // name scope find the first. Xamarin.Forms rejects duplicate names in a name scope
            // with an error.
            if (!names.ContainsKey(name))
                names[name] = target;
            if (target is Element element)
            {
                if (element.StyleId == null)
                    element.StyleId = name;
            }
            else if (target.GetType().GetProperty("Name") is PropertyInfo property && property.PropertyType == typeof(string) && property.CanWrite)
            {
                property.SetValue(target, name);
            }
        }

        void Hook(object target, EventInfo evt, string handlerName)
        {
            for (Type t = root.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == handlerName))
                {
                    Delegate handler = Delegate.CreateDelegate(evt.EventHandlerType, root, method, false);
                    if (handler != null)
                    {
                        evt.AddEventHandler(target, handler);
                        return;
                    }
                }
            }
            throw new Exception($"{root.GetType().Name} has no method {handlerName} that can handle {evt.Name}");
        }

        BindableProperty SetterProperty(string name, XElement element)
        {
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                Type owner = ResolveTypeName(name.Substring(0, dot), element);
                string member = name.Substring(dot + 1);
                return BindableProperty.Find(owner, member) ?? BindableProperty.Create(member, typeof(object), owner);
            }
            object scope = building.LastOrDefault(o => o is Style || o is VisualElement);
            Type target = (scope as Style)?.TargetType ?? scope?.GetType() ?? typeof(VisualElement);
            // An unknown setter property name gets a new BindableProperty made up here, so a
            // misspelt Setter loads without error. Xamarin.Forms reports that the property cannot
            // be resolved.
            return BindableProperty.Find(target, name)
                ?? BindableProperty.Create(name, BindableObject.ClrProperty(target, name)?.PropertyType ?? typeof(object), target);
        }

        /// <summary>The attribute's value: a markup extension's result, or the text converted to the property's type.</summary>
        object ProvideValue(string value, Type type, XElement element)
        {
            if (value.StartsWith("{}"))
                return ConvertString(value.Substring(2), type, element);
            if (!value.StartsWith("{"))
                return ConvertString(value, type, element);
            int i = 0;
            return ParseMarkup(value, ref i, type, element);
        }

        object ParseMarkup(string s, ref int i, Type type, XElement element)
        {
            i++;
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',')
                i++;
            string name = s.Substring(start, i - start);
            var positional = new List<object>();
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i]) || s[i] == ',')
                {
                    i++;
                    continue;
                }
                if (s[i] == '}')
                {
                    i++;
                    break;
                }
                object token = ReadMarkupValue(s, ref i, element);
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                    i++;
                if (i < s.Length && s[i] == '=')
                {
                    i++;
                    while (i < s.Length && char.IsWhiteSpace(s[i]))
                        i++;
                    named[(string)token] = ReadMarkupValue(s, ref i, element);
                }
                else
                {
                    positional.Add(token);
                }
            }
            return Evaluate(name.Substring(name.IndexOf(':') + 1), positional, named, type, element);
        }

        object ReadMarkupValue(string s, ref int i, XElement element)
        {
            if (s[i] == '{')
                return ParseMarkup(s, ref i, typeof(object), element);
            int start;
            if (s[i] == '\'' || s[i] == '"')
            {
                char quote = s[i];
                start = ++i;
                while (i < s.Length && s[i] != quote)
                    i++;
                return s.Substring(start, i++ - start);
            }
            start = i;
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != '=')
                i++;
            return s.Substring(start, i - start).Trim();
        }

        object Evaluate(string name, List<object> positional, Dictionary<string, object> named, Type type, XElement element)
        {
            object Arg(string key) => named.TryGetValue(key, out object v) ? v : positional.FirstOrDefault();
            switch (name)
            {
                case "StaticResource":
                case "DynamicResource":
                    string key = (string)Arg("Key");
                    // DynamicResource is read once, at load, so a later change to that resource
                    // does not reach the property. Xamarin.Forms keeps the property linked to the
                    // key and updates it. A missing key just leaves the property untouched here.
                    if (FindResource(key, out object resource))
                        return ConvertValue(resource, type);
                    if (name == "DynamicResource")
                        return Unset;
                    throw new Exception($"StaticResource not found for key {key}");
                case "Binding":
                    var binding = new Binding((string)(named.TryGetValue("Path", out object path) ? path : positional.FirstOrDefault()) ?? ".");
                    foreach (KeyValuePair<string, object> argument in named.Where(a => a.Key != "Path"))
                        Assign(binding, FindProperty(typeof(Binding), argument.Key) ?? throw new Exception($"Binding has no {argument.Key}"), argument.Value);
                    return binding;
                case "OnPlatform":
                case "OnIdiom":
                    // OnIdiom always takes the Phone value here, falling back to Default.
                    // Xamarin.Forms picks by the idiom of the running device.
                    string choice = name == "OnPlatform" ? Device.RuntimePlatform : "Phone";
                    return named.TryGetValue(choice, out object picked) || named.TryGetValue("Default", out picked) ? ConvertValue(picked, type) : Unset;
                case "Static":
                    string member = (string)Arg("Member");
                    int dot = member.LastIndexOf('.');
                    Type owner = ResolveTypeName(member.Substring(0, dot), element);
                    string memberName = member.Substring(dot + 1);
                    object value = owner.GetField(memberName, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                        ?? owner.GetProperty(memberName, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                    return ConvertValue(value, type);
                case "Null":
                    return null;
                case "Type":
                    return ResolveTypeName((string)Arg("TypeName"), element);
                case "Reference":
                    return names.TryGetValue((string)Arg("Name"), out object referenced) ? referenced : throw new Exception($"x:Reference {Arg("Name")} is not found");
                case "TemplateBinding":
                    // TemplateBinding is not applied in this stub: Unset makes the caller skip the
                    // property, whereas Xamarin.Forms binds it to the templated parent.
                    return Unset;
                default:
                    // Markup extensions other than those handled above throw here. Xamarin.Forms
                    // also looks for a class implementing IMarkupExtension with that name, with or
                    // without the Extension suffix, and uses the value it provides.
                    throw new Exception($"the markup extension {name} is not supported");
            }
        }

        /// <summary>Up the objects being loaded (their Resources or themselves when dictionaries), then the application's.</summary>
        bool FindResource(string key, out object value)
        {
            foreach (object scope in Enumerable.Reverse(building).Append(root))
            {
                ResourceDictionary dictionary = scope as ResourceDictionary ?? (scope as VisualElement)?.ResourcesIfAny ?? (scope as Application)?.ResourcesIfAny;
                if (dictionary != null && dictionary.TryGetValue(key, out value))
                    return true;
            }
            value = null;
            return Application.Current?.ResourcesIfAny?.TryGetValue(key, out value) == true;
        }

        internal static object ConvertValue(object value, Type type)
            => value is string text ? ConvertString(text, type, null) : BindingExpression.ConvertTo(value, type);

        /// <summary>Text to a property's type: numbers, bools, enums, Color, Thickness, GridLength, definitions, named sizes, static members.</summary>
        static object ConvertString(string s, Type type, XElement element)
        {
            if (type == typeof(string) || type == typeof(object))
                return s;
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            string trimmed = s.Trim();
            if (t.IsEnum)
                return Enum.Parse(t, trimmed, true);
            if (t == typeof(bool))
                return bool.Parse(trimmed);
            if (t == typeof(Color))
                return trimmed.StartsWith("#") ? Color.FromHex(trimmed) : StaticMember(t, trimmed) ?? throw new FormatException($"\"{s}\" is not a colour");
            if (t == typeof(Thickness))
            {
                double[] n = Numbers(trimmed);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (t == typeof(Rectangle))
            {
                double[] n = Numbers(trimmed);
                return new Rectangle(n[0], n[1], n[2], n[3]);
            }
            if (t == typeof(GridLength))
                return ParseGridLength(trimmed);
            if (t == typeof(RowDefinitionCollection))
            {
                var rows = new RowDefinitionCollection();
                foreach (string part in trimmed.Split(','))
                    rows.Add(new RowDefinition { Height = ParseGridLength(part.Trim()) });
                return rows;
            }
            if (t == typeof(ColumnDefinitionCollection))
            {
                var columns = new ColumnDefinitionCollection();
                foreach (string part in trimmed.Split(','))
                    columns.Add(new ColumnDefinition { Width = ParseGridLength(part.Trim()) });
                return columns;
            }
            if (t == typeof(Type))
                return ResolveTypeName(trimmed, element);
            if (t == typeof(Uri))
                return new Uri(trimmed, UriKind.RelativeOrAbsolute);
            if (t == typeof(TimeSpan))
                return TimeSpan.Parse(trimmed, CultureInfo.InvariantCulture);
            if (t.IsAssignableFrom(typeof(List<string>)))
                return trimmed.Split(',').Select(p => p.Trim()).ToList();
            if (t == typeof(char))
                return s[0];
            if (t.IsPrimitive || t == typeof(decimal))
            {
                if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return t == typeof(double) || t == typeof(float) || t == typeof(decimal) ? Convert.ChangeType(number, t, CultureInfo.InvariantCulture) : Convert.ChangeType(trimmed, t, CultureInfo.InvariantCulture);
                // Named sizes such as Large are accepted for every double property here. In
                // Xamarin.Forms only properties carrying a font-size converter, such as FontSize,
                // take them.
                if (t == typeof(double) && Enum.TryParse(trimmed, true, out NamedSize size))
                    return Device.GetNamedSize(size, (Type)null);
                throw new FormatException($"\"{s}\" is not a number");
            }
            object member = StaticMember(t, trimmed);
            if (member != null)
                return member;
            MethodInfo implicitOperator = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType == typeof(string));
            if (implicitOperator != null)
                return implicitOperator.Invoke(null, new object[] { s });
            if (t.GetCustomAttribute<TypeConverterAttribute>() is TypeConverterAttribute converter && Type.GetType(converter.ConverterTypeName) is Type converterType)
                return ((TypeConverter)Activator.CreateInstance(converterType)).ConvertFromInvariantString(s);
            throw new FormatException($"\"{s}\" can't be converted to {t.Name}");
        }

        static object StaticMember(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
            FieldInfo field = t.GetField(name, flags);
            if (field != null && t.IsAssignableFrom(field.FieldType))
                return field.GetValue(null);
            PropertyInfo property = t.GetProperty(name, flags);
            return property != null && t.IsAssignableFrom(property.PropertyType) ? property.GetValue(null) : null;
        }

        static double[] Numbers(string s) => s.Split(',').Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();

        static GridLength ParseGridLength(string s)
        {
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return GridLength.Auto;
            if (s.EndsWith("*"))
                return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        }

        static PropertyInfo FindProperty(Type type, string name) => BindableObject.ClrProperty(type, name) is PropertyInfo p && p.GetGetMethod() != null ? p : null;

        static PropertyInfo ContentProperty(Type type)
        {
            string name = type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            return name == null ? null : FindProperty(type, name);
        }

        static Type ResolveTypeName(string qualified, XElement element)
        {
            int colon = qualified.IndexOf(':');
            XNamespace ns = colon < 0 ? element.GetDefaultNamespace() : element.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            return ResolveType(ns, qualified.Substring(colon + 1), element);
        }

        /// <summary>Default xmlns: Xamarin.Forms; "clr-namespace:NS;assembly=A": NS in any loaded assembly (the assembly name does not matter).</summary>
        static Type ResolveType(XNamespace ns, string name, XElement element, string typeArguments = null)
        {
            if (ns == XNs && xTypes.TryGetValue(name, out Type xType))
                return xType;
            Type[] arguments = typeArguments?.Split(',').Select(a => ResolveTypeName(a.Trim(), element)).ToArray();
            string clrNamespace = ns.NamespaceName == FormsNs ? "Xamarin.Forms"
                : ns.NamespaceName.Replace("clr-namespace:", "").Replace("using:", "").Split(';')[0];
            string fullName = clrNamespace + "." + name + (arguments == null ? "" : "`" + arguments.Length);
            Type type;
            lock (typeCache)
            {
                if (!typeCache.TryGetValue(fullName, out type))
                {
                    type = AllAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                    if (type != null)
                        typeCache[fullName] = type;
                }
            }
            if (type == null)
                throw new Exception($"the type {name} is not found in xmlns {ns.NamespaceName}");
            return arguments == null ? type : type.MakeGenericType(arguments);
        }

        static IEnumerable<Assembly> AllAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);

        static void EnsureReferencesLoaded(Assembly assembly)
        {
            lock (referencesLoaded)
            {
                if (!referencesLoaded.Add(assembly))
                    return;
            }
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                try
                {
                    Assembly.Load(reference);
                }
                catch (Exception)
                {
                    // an assembly that can't be loaded holds no type the XAML uses
                }
            }
        }

        static object Unwrap(Func<object> action)
        {
            try
            {
                return action();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        XamlParseException Error(XElement element, string attribute, Exception e)
        {
            var line = (IXmlLineInfo)element;
            string where = attribute == null ? "" : $" attribute {attribute}";
            return new XamlParseException($"{file}({line.LineNumber},{line.LinePosition}): <{element.Name.LocalName}>{where}: {e.Message}", e);
        }
    }
}
