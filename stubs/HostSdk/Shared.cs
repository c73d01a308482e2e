// Stand-in for the host's shared SDK: plug-in start-up types, settings, logging, caches and small
// helpers. Plain host behaviour, only the members the plug-ins call.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates from its container once the plug-ins are configured.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        /// <summary>The plug-in's name, as the host knows it.</summary>
        public string Spec { get; }

        /// <summary>The folder the plug-in's assembly was loaded from.</summary>
        public string AssemblyDir { get; }

        /// <summary>The plug-in's own folder under the host's data folder.</summary>
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    /// <summary>The host's settings: a key/value store filled at start, with the data folder.</summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        readonly string dataDir;
        readonly IReadOnlyDictionary<string, string> values;

        public GlobalAppSettings(string dataDir, IReadOnlyDictionary<string, string> values)
        {
            this.dataDir = dataDir;
            this.values = values;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => this;

        public string DataDir() => dataDir;

        public T Get<T>(string key)
        {
            if (!values.TryGetValue(key, out var value) || value == null)
                return default;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        /// <summary>Settings stay as the host was started with them here, so no change is ever reported.</summary>
        public static IDisposable SafeSubscribe(this GlobalAppSettings settings, Action<IGlobalAppSettingsSnapshot> onChanged) =>
            new CancellationTokenSource();
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string format, params object[] args) => Write("info", format, args);

        public static void WriteError(string format, params object[] args) => Write("error", format, args);

        public static void WriteError(Exception exception) => Write("error", "{0}", new object[] { exception });

        static void Write(string level, string format, object[] args) =>
            Console.Error.WriteLine($"[{level}] " + (args.Length == 0 ? format : string.Format(format, args)));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string value) =>
            Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while the file is busy.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the action on the thread pool; what it throws is logged, as the host does.</summary>
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logging.ApplicationLog.WriteError(ex);
            }
        });
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class TupleExtensions
    {
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple) =>
            tuple.Item1 is null && tuple.Item2 is null && tuple.Item3 is null;
    }

    /// <summary>
    /// Least-recently-used cache: past its capacity the entry used longest ago goes; an entry
    /// expires after the duration from when it was set, or from its last read when sliding.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        readonly int? capacity;
        readonly TimeSpan? expirationDuration;
        readonly bool slidingExpiration;
        readonly Action<TKey, TValue> onRemoved;
        readonly Func<DateTime> utcNow;
        readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Touched)>> entries;
        readonly LinkedList<(TKey Key, TValue Value, DateTime Touched)> order = new();

        public LruCache(int? capacity = null, TimeSpan? expirationDuration = null, IEqualityComparer<TKey> comparer = null,
            Action<TKey, TValue> onRemoved = null, Func<DateTime> utcNow = null, bool slidingExpiration = false)
        {
            this.capacity = capacity;
            this.expirationDuration = expirationDuration;
            this.slidingExpiration = slidingExpiration;
            this.onRemoved = onRemoved;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            entries = new Dictionary<TKey, LinkedListNode<(TKey, TValue, DateTime)>>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (order)
                {
                    Remove(key);
                    entries[key] = order.AddFirst((key, value, utcNow()));
                    if (capacity is int max && entries.Count > max)
                        Remove(order.Last!.Value.Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (order)
            {
                if (!entries.TryGetValue(key, out var node))
                    return default;
                if (expirationDuration is TimeSpan duration && utcNow() - node.Value.Touched > duration)
                {
                    Remove(key);
                    return default;
                }
                order.Remove(node);
                node.Value = (key, node.Value.Value, slidingExpiration ? utcNow() : node.Value.Touched);
                order.AddFirst(node);
                return node.Value.Value;
            }
        }

        void Remove(TKey key)
        {
            if (!entries.Remove(key, out var node))
                return;
            order.Remove(node);
            onRemoved?.Invoke(key, node.Value.Value);
        }
    }
}
