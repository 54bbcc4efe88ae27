// Part of the Xamarin.Forms stand-in: Device (the one main-thread loop of the text platform) and DependencyService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        /// <summary>
        /// Fixed to Android in this stub, whatever machine runs it. Xamarin.Forms reports the
        /// platform the app is actually running on.
        /// </summary>
        public static string RuntimePlatform => Android;

        /// <summary>True off the platform's main loop (false when no platform runs).</summary>
        public static bool IsInvokeRequired => TextPlatform.IsInvokeRequired;

        public static void BeginInvokeOnMainThread(Action action) => TextPlatform.Post(action);

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (!IsInvokeRequired)
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>Android's sizes for the named font sizes.</summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    /// <summary>Registered types plus the [assembly: Dependency] types of the loaded assemblies (scanned on the first Get).</summary>
    public static class DependencyService
    {
        static readonly List<Type> registered = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static List<Type> scanned;

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (registered)
            {
                if (instances.TryGetValue(typeof(T), out object instance) && fetchTarget == DependencyFetchTarget.GlobalInstance)
                    return (T)instance;
                if (scanned == null)
                {
                    scanned = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => a.GetCustomAttributes<DependencyAttribute>())
                        .Select(d => d.Implementor).ToList();
                }
                Type type = registered.Concat(scanned).FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null)
                    return null;
                var created = (T)Activator.CreateInstance(type, true);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance)
                    instances[typeof(T)] = created;
                return created;
            }
        }

        public static void Register<T>() where T : class => Register<T, T>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (registered)
                registered.Insert(0, typeof(TImpl));
        }

        /// <summary>Stand-in: forgets registrations, instances and the scan (a new app starts).</summary>
        internal static void Reset()
        {
            lock (registered)
            {
                registered.Clear();
                instances.Clear();
                scanned = null;
            }
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        /// <summary>
        /// This parameter lacks the [CallerFilePath] that Xamarin.Forms puts on it. A bare
        /// attribute therefore keeps the default value here instead of receiving the source file's
        /// path.
        /// </summary>
        public XamlFilePathAttribute(string filePath = "")
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type)
        {
            ResourceId = resourceId;
            Path = path;
            Type = type;
        }

        public string ResourceId { get; set; }
        public string Path { get; set; }
        public Type Type { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
