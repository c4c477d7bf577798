using System;
using System.Collections.Concurrent;
using System.Linq;

namespace TorviLor.Utils
{
    /// <summary>
    /// The program's services: one instance per type, made on first use.
    /// </summary>
    public static class AppCtx
    {
        private static readonly ConcurrentDictionary<Type, Lazy<object>> Instances = new ConcurrentDictionary<Type, Lazy<object>>();

        public static T Get<T>()
        {
            return (T) Instances.GetOrAdd(typeof(T), type => new Lazy<object>(() => Activator.CreateInstance(type, true))).Value;
        }

        /// <summary>
        /// Disposes every service made so far; a later Get makes a new one.
        /// </summary>
        public static void Dispose()
        {
            foreach (var type in Instances.Keys.ToArray())
            {
                if (Instances.TryRemove(type, out var instance) && instance.IsValueCreated)
                {
                    (instance.Value as IDisposable)?.Dispose();
                }
            }
        }
    }
}
