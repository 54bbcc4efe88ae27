// Part of the Xamarin.Forms stand-in: bindable objects (CLR properties, BindableProperty as a named token) and bindings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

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

    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>A named token for a CLR property (or, when attached, a value kept by the object).</summary>
    public sealed class BindableProperty
    {
        BindableProperty(string name, Type returnType, Type declaringType, object defaultValue, BindingMode mode, bool attached,
            BindingPropertyChangedDelegate propertyChanged)
        {
            PropertyName = name;
            ReturnType = returnType ?? typeof(object);
            DeclaringType = declaringType;
            DefaultValue = defaultValue ?? (ReturnType.IsValueType ? Activator.CreateInstance(ReturnType) : null);
            DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
            IsAttached = attached;
            PropertyChanged = propertyChanged;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        internal bool IsAttached { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }

        /// <summary>
        /// Only the name, types, default value, default mode and propertyChanged callback are kept.
        /// In this stub, validateValue, propertyChanging, coerceValue and defaultValueCreator are
        /// ignored. Xamarin.Forms uses them to validate and coerce values, raise the changing
        /// callback and build per-object defaults.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, false, propertyChanged);

        /// <summary>
        /// The same four arguments are ignored here as in Create.
        /// </summary>
        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, true, propertyChanged);

        /// <summary>The token declared as a public static field "{name}Property" on the type or a base, else null.</summary>
        internal static BindableProperty Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field?.GetValue(null) is BindableProperty property)
                    return property;
            }
            return null;
        }

        public override string ToString() => PropertyName;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty =
            BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject));

        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        object bindingContext;
        bool bindingContextIsOwn;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => bindingContext;
            set
            {
                bindingContextIsOwn = true;
                ChangeBindingContext(value);
            }
        }

        /// <summary>Hands a context down to a child that has none of its own.</summary>
        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable != null && !bindable.bindingContextIsOwn)
                bindable.ChangeBindingContext(value);
        }

        void ChangeBindingContext(object value)
        {
            if (ReferenceEquals(bindingContext, value))
                return;
            bindingContext = value;
            foreach (BindingExpression expression in bindings.Values.ToList())
                expression.Apply();
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(BindingContext));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Where the type has a readable CLR property of this name, the stub reads it by
        /// reflection, so the value lives in that CLR property. In Xamarin.Forms the CLR property
        /// is only a wrapper, and GetValue reads the value kept for the BindableProperty.
        /// </summary>
        public object GetValue(BindableProperty property)
        {
            if (property == BindingContextProperty)
                return BindingContext;
            PropertyInfo clr = property.IsAttached ? null : ClrProperty(GetType(), property.PropertyName);
            if (clr != null && clr.GetGetMethod(true) != null)
                return clr.GetValue(this);
            lock (values)
            {
                if (values.TryGetValue(property, out object value))
                    return value;
            }
            return property.DefaultValue;
        }

        /// <summary>
        /// A settable CLR property is written by reflection and raises PropertyChanged only if its
        /// own setter does. Otherwise the value is stored and PropertyChanged is raised even when
        /// the value is unchanged. Xamarin.Forms keeps every value itself and notifies only on a
        /// change.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            if (property == BindingContextProperty)
            {
                BindingContext = value;
                return;
            }
            object old = GetValue(property);
            PropertyInfo clr = property.IsAttached ? null : ClrProperty(GetType(), property.PropertyName);
            if (clr != null && clr.GetSetMethod(true) != null)
            {
                clr.SetValue(this, BindingExpression.ConvertTo(value, clr.PropertyType));
            }
            else
            {
                lock (values)
                    values[property] = value;
                OnPropertyChanged(property.PropertyName);
            }
            if (property.PropertyChanged != null && !Equals(old, value))
                property.PropertyChanged(this, old, value);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (bindings.TryGetValue(targetProperty, out BindingExpression old))
                old.Detach();
            // Only Binding is accepted, and any other BindingBase fails this cast with
            // InvalidCastException. Xamarin.Forms applies whatever BindingBase it is given, such
            // as a TemplateBinding.
            var expression = new BindingExpression(this, targetProperty, (Binding)binding);
            bindings[targetProperty] = expression;
            expression.Apply();
        }

        /// <summary>Stand-in: the bound properties and their paths (the text platform names controls by them).</summary>
        internal IEnumerable<(BindableProperty Property, string Path)> Bindings
            => bindings.Select(b => (b.Key, b.Value.Binding.Path));

        internal static PropertyInfo ClrProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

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

        public string Path { get; set; } = ".";
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    /// <summary>One binding at work: follows the dotted path, listens to every part, writes back when two-way.</summary>
    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly List<INotifyPropertyChanged> listened = new List<INotifyPropertyChanged>();
        object leaf;
        PropertyInfo leafProperty;
        bool applying;
        bool detached;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            Binding = binding;
            BindingMode mode = binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
            if (mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource)
                target.PropertyChanged += OnTargetChanged;
            ToTarget = mode != BindingMode.OneWayToSource;
        }

        public Binding Binding { get; }
        bool ToTarget { get; }
        Type TargetType => BindableObject.ClrProperty(target.GetType(), property.PropertyName)?.PropertyType ?? property.ReturnType;

        public void Detach()
        {
            detached = true;
            Unlisten();
            target.PropertyChanged -= OnTargetChanged;
        }

        /// <summary>Resolves the path from the source, listens to each part, sets the target.</summary>
        public void Apply()
        {
            if (detached)
                return;
            Unlisten();
            leaf = null;
            leafProperty = null;
            object current = Binding.Source ?? target.BindingContext;
            if (current == null)
                return;
            string[] parts = (Binding.Path ?? ".").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (current == null)
                {
                    SetTarget(property.DefaultValue, false);
                    return;
                }
                Listen(current, parts[i]);
                PropertyInfo part = BindableObject.ClrProperty(current.GetType(), parts[i]);
                if (part == null)
                    return;
                if (i == parts.Length - 1)
                {
                    leaf = current;
                    leafProperty = part;
                }
                current = part.GetValue(current);
            }
            if (ToTarget)
                SetTarget(current, true);
        }

        void SetTarget(object value, bool convert)
        {
            if (convert)
            {
                if (Binding.Converter != null)
                    value = Binding.Converter.Convert(value, TargetType, Binding.ConverterParameter, CultureInfo.CurrentCulture);
                if (!string.IsNullOrEmpty(Binding.StringFormat))
                    value = string.Format(CultureInfo.CurrentCulture, Binding.StringFormat, value);
            }
            applying = true;
            try
            {
                target.SetValue(property, ConvertTo(value, TargetType));
            }
            catch (Exception)
            {
                // a value the target can't take is left out, as Xamarin.Forms does
            }
            finally
            {
                applying = false;
            }
        }

        void Listen(object source, string name)
        {
            if (source is INotifyPropertyChanged notifying)
            {
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                    {
                        if (Device.IsInvokeRequired)
                            Device.BeginInvokeOnMainThread(Apply);
                        else
                            Apply();
                    }
                };
                notifying.PropertyChanged += handler;
                listened.Add(notifying);
                handlers.Add(handler);
            }
        }

        readonly List<PropertyChangedEventHandler> handlers = new List<PropertyChangedEventHandler>();

        void Unlisten()
        {
            for (int i = 0; i < listened.Count; i++)
                listened[i].PropertyChanged -= handlers[i];
            listened.Clear();
            handlers.Clear();
        }

        void OnTargetChanged(object sender, PropertyChangedEventArgs e)
        {
            if (applying || e.PropertyName != property.PropertyName || leaf == null || leafProperty == null || !leafProperty.CanWrite)
                return;
            object value = target.GetValue(property);
            if (Binding.Converter != null)
                value = Binding.Converter.ConvertBack(value, leafProperty.PropertyType, Binding.ConverterParameter, CultureInfo.CurrentCulture);
            try
            {
                leafProperty.SetValue(leaf, ConvertTo(value, leafProperty.PropertyType));
            }
            catch (Exception)
            {
                // a value the source can't take is not written back, as Xamarin.Forms does
            }
        }

        /// <summary>Converts a value to a property's type (numbers, strings, enums, nullable, implicit operators).</summary>
        internal static object ConvertTo(object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return type.IsValueType && underlying == type ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (underlying == typeof(string))
                return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            if (value is string text)
            {
                if (underlying.IsEnum)
                    return Enum.Parse(underlying, text, true);
                if (text.Length == 0 && underlying.IsValueType)
                    return Activator.CreateInstance(underlying);
            }
            if (underlying.IsEnum)
                return Enum.ToObject(underlying, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
                return System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            MethodInfo implicitOperator = underlying.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == underlying
                    && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (implicitOperator != null)
                return implicitOperator.Invoke(null, new[] { value });
            return value;
        }
    }
}
