// Part of the Xamarin.Forms stand-in: resources, styles and visual states (kept, not applied), templates, OnPlatform/OnIdiom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xamarin.Forms.Xaml;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> merged = new ObservableCollection<ResourceDictionary>();
        ResourceDictionary sourceInstance;

        public ICollection<ResourceDictionary> MergedDictionaries => merged;
        public Uri Source { get; private set; }

        /// <summary>Own entries first, then the dictionary loaded from Source, then the merged ones (last added first).</summary>
        public object this[string key]
        {
            get => TryGetValue(key, out object value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => entries[key] = value;
        }

        public bool TryGetValue(string key, out object value)
        {
            if (entries.TryGetValue(key, out value))
                return true;
            if (sourceInstance != null && sourceInstance.TryGetValue(key, out value))
                return true;
            foreach (ResourceDictionary dictionary in merged.Reverse())
            {
                if (dictionary.TryGetValue(key, out value))
                    return true;
            }
            return false;
        }

        /// <summary>Stand-in: every entry in the order of the XAML, merged (and Source) dictionaries first.</summary>
        internal IEnumerable<KeyValuePair<string, object>> AllEntries
            => (sourceInstance?.AllEntries ?? Enumerable.Empty<KeyValuePair<string, object>>())
                .Concat(merged.SelectMany(m => m.AllEntries)).Concat(entries);

        public void Add(string key, object value) => entries.Add(key, value);

        public void Add(Style implicitStyle) => entries[implicitStyle.TargetType.FullName] = implicitStyle;

        public void Add(ResourceDictionary mergedResourceDictionary) => merged.Add(mergedResourceDictionary);

        /// <summary>Loads the XAML resource named by the file name of the path (a dictionary with x:Class is created by its type).</summary>
        public void SetAndLoadSource(Uri value, string resourcePath, Assembly assembly, IXmlLineInfo lineInfo)
        {
            Source = value;
            sourceInstance = XamlLoader.LoadDictionary(value.OriginalString, resourcePath, assembly);
        }

        public bool ContainsKey(string key) => TryGetValue(key, out _);
        public bool Remove(string key) => entries.Remove(key);
        public void Clear() => entries.Clear();
        public int Count => entries.Count;
        public ICollection<string> Keys => entries.Keys;
        public ICollection<object> Values => entries.Values;
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<string, object> item) => entries.Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)entries).Contains(item);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)entries).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)entries).Remove(item);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public static class VisualStateManager
    {
        public static readonly BindableProperty VisualStateGroupsProperty = BindableProperty.CreateAttached("VisualStateGroups", typeof(VisualStateGroupList), typeof(VisualElement), null);

        /// <summary>
        /// Gives null for an element with no groups set, because the default here is null, while
        /// Xamarin.Forms creates an empty VisualStateGroupList as the default.
        /// </summary>
        public static IList<VisualStateGroup> GetVisualStateGroups(VisualElement visualElement) => (IList<VisualStateGroup>)visualElement.GetValue(VisualStateGroupsProperty);

        public static void SetVisualStateGroups(VisualElement visualElement, VisualStateGroupList value) => visualElement.SetValue(VisualStateGroupsProperty, value);
    }

    public class VisualStateGroupList : List<VisualStateGroup>
    {
    }

    [ContentProperty("States")]
    public sealed class VisualStateGroup
    {
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    [ContentProperty("Setters")]
    public sealed class VisualState
    {
        public string Name { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class DataTemplate
    {
        public DataTemplate()
        {
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            LoadTemplate = loadTemplate;
        }

        public DataTemplate(Type type)
        {
            LoadTemplate = () => Activator.CreateInstance(type);
        }

        public Func<object> LoadTemplate { get; set; }

        /// <summary>
        /// Returns null when no LoadTemplate is set, while Xamarin.Forms throws
        /// InvalidOperationException in that case.
        /// </summary>
        public object CreateContent() => LoadTemplate?.Invoke();
    }

    [ContentProperty("Platforms")]
    public class OnPlatform<T>
    {
        public T Default { get; set; }
        public IList<On> Platforms { get; } = new List<On>();

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            On on = onPlatform.Platforms.FirstOrDefault(p => p.Platform?.Contains(Device.RuntimePlatform) == true);
            return on == null ? onPlatform.Default : (T)XamlLoader.ConvertValue(on.Value, typeof(T));
        }
    }

    [ContentProperty("Value")]
    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public class OnIdiom<T>
    {
        public T Phone { get; set; }
        public T Tablet { get; set; }

        /// <summary>
        /// Always gives Phone, whatever the device, while Xamarin.Forms picks the value for
        /// Device.Idiom, such as Tablet on a tablet.
        /// </summary>
        public static implicit operator T(OnIdiom<T> onIdiom) => onIdiom.Phone;
    }
}

namespace Xamarin.Forms.Internals
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public PreserveAttribute()
        {
        }

        public PreserveAttribute(bool allMembers, bool conditional)
        {
            AllMembers = allMembers;
            Conditional = conditional;
        }

        public bool AllMembers;
        public bool Conditional;
    }
}
