/*
 * Keeps one process-wide map of objects, keyed by the short name of their declared type with an
 * optional string suffix appended. Every read and write takes the same lock, so threads see one
 * consistent map. Keyed and unkeyed entries share the dictionary. Add accepts a value only if its
 * runtime type equals T exactly.
 */
using System;
using System.Collections.Generic;

namespace Ralbedor.Services
{
    public static class RalbedorCacheStore
    {
        /// <summary>
        /// Keys are type.Name (no namespace) plus an optional suffix. Values are held as object and
        /// cast back to T on read.
        /// </summary>
        private static Dictionary<string, object> _cache = new Dictionary<string, object>();
        private static object _sync;

        static RalbedorCacheStore()
        {
            _sync = new object();
        }

        public static void Clear()
        {
            lock (_sync)
                _cache.Clear();
        }

        public static bool Exists<T>() where T : class
        {
            Type type = typeof(T);
            lock (_sync)
                return _cache.ContainsKey(type.Name);
        }

        /// <summary>
        /// A null key concatenates as empty, so this checks the same entry as Exists&lt;T&gt;().
        /// </summary>
        public static bool Exists<T>(string key) where T : class
        {
            Type type = typeof(T);
            lock (_sync)
                return _cache.ContainsKey(type.Name + key);
        }

        public static T Get<T>() where T : class
        {
            Type type = typeof(T);
            lock (_sync)
            {
                if (!_cache.ContainsKey(type.Name))
                    throw new ApplicationException("An object of the desired type does not exist: " + type.Name);

                // Two types with the same Name in different namespaces share this key, so this
                // cast can throw InvalidCastException.
                return (T)_cache[type.Name];
            }
        }

        public static T Get<T>(string key) where T : class
        {
            Type type = typeof(T);
            lock (_sync)
            {
                // Unlike the unkeyed Get, a missing entry returns null instead of throwing.
                if (!_cache.ContainsKey(type.Name + key))
                    return default(T);

                return (T)_cache[type.Name + key];
            }
        }

        public static void Add<T>(T value) where T : class
        {
            Type type = typeof(T);

            // Passing a derived instance through Add<Base> throws here. A null value throws
            // NullReferenceException on GetType before the lock is taken.
            if (value.GetType() != type)
                throw new ApplicationException(string.Format("The type of value passed to cache {0} does not match the cache type {1}",
                    value.GetType().FullName,
                    type.FullName));

            // Dictionary.Add would also throw on a duplicate, but with a different exception type.
            lock (_sync)
            {
                if (_cache.ContainsKey(type.Name))
                    throw new ApplicationException(String.Format("An object with key '{0}' already exists", type.Name));

                _cache.Add(type.Name, value);
            }
        }

        public static void Add<T>(T value, string key) where T : class
        {
            Type type = typeof(T);

            if (value.GetType() != type)
                throw new ApplicationException(string.Format("The type of value passed to cache {0} does not match the cache type {1}",
                    value.GetType().FullName,
                    type.FullName));

            lock (_sync)
            {
                // Suffixes are not delimited: type Order with key "1" and an unkeyed type Order1
                // both map to "Order1", so the second Add throws.
                if (_cache.ContainsKey(type.Name + key))
                    throw new ApplicationException(String.Format("An object with key '{0}' already exists", type.Name + key));

                _cache.Add(type.Name + key, value);
            }
        }

        public static void Remove<T>() where T : class
        {
            Type type = typeof(T);

            lock (_sync)
            {
                // Removing a missing entry throws, so callers that are unsure should check
                // Exists<T>() first.
                if (!_cache.ContainsKey(type.Name))
                    throw new ApplicationException(string.Format("An object of type '{0}' does not exists in cache", type.Name));

                _cache.Remove(type.Name);
            }
        }

        public static void Remove<T>(string key) where T : class
        {
            Type type = typeof(T);

            lock (_sync)
            {
                // As with Exists, a null key resolves to the unkeyed entry for T.
                if (!_cache.ContainsKey(type.Name + key))
                    throw new ApplicationException(string.Format("An object with key '{0}' does not exists in cache", type.Name + key));

                _cache.Remove(type.Name + key);
            }
        }
    }
}
