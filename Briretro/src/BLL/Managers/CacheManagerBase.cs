/*
 * Two-level cache: a process-wide in-memory first level sits in front of a second level that
 * subclasses implement. ExecuteCached checks the first level, then the second, and runs the query
 * only when both miss, writing the result to both. AddOrUpdate always drops the in-memory copy
 * before writing through to the second level, so the next ExecuteCached refills it from there. The
 * web hook invoker is built on first use for subclasses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Context;
using Briretro.BLL.Objects;
using Briretro.BLL.WebHooks;

namespace Briretro.BLL.Managers
{
    public abstract class CacheManagerBase : ICacheManager
    {
        /// <summary>
        /// Static, so every instance and subclass in the process shares it. Each entry holds the
        /// cached wrapper and its UTC expiry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<Cache, DateTime>> FirstLevel = new ConcurrentDictionary<string, Tuple<Cache, DateTime>>();
        protected readonly ILogger _logger;
        protected readonly Lazy<IWebHooksInvoker> _webHooksInvoker;

        protected CacheManagerBase(IContextData contextInfo, IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _logger = logger;
            _webHooksInvoker = new Lazy<IWebHooksInvoker>(() => new WebHooksInvoker(appSettingsManager, logger));
        }

        public T ExecuteCached<T>(Func<T> query, CacheDuration cacheDuration, CacheDuration firstLevelDuration, params string[] keyParts)
        {
            // Key parts are joined with a comma and a space, so "Users" and "b" give the key
            // "Users, b".
            var key = string.Join(", ", keyParts);
            // An unexpired hit returns the stored object itself, shared with every other caller,
            // without touching the second level.
            if (FirstLevel.TryGetValue(key, out var entry) && entry.Item2 > DateTime.UtcNow)
            {
                return (T)entry.Item1.Value;
            }
            var cached = Get(key);
            if (cached == null)
            {
                cached = new Cache(query());
                AddOrUpdate(key, cached.Value, cacheDuration.TimeSpan);
            }
            // The first-level expiry restarts on every refill and is independent of cacheDuration.
            FirstLevel[key] = Tuple.Create(cached, DateTime.UtcNow + firstLevelDuration.TimeSpan);
            return (T)cached.Value;
        }

        public void AddOrUpdate(string key, object value, TimeSpan cacheDuration)
        {
            RemoveFromFirstLevel(key);
            AddOrUpdateImplementation(key, new Cache(value), cacheDuration);
        }

        protected void RemoveFromFirstLevel(string key)
        {
            FirstLevel.TryRemove(key, out _);
        }

        protected void RemoveAllFromFirstLevel(string pattern)
        {
            // A trailing * matches by prefix, so "Example:*" clears "Example:greeting"; without a
            // star only the exact key goes. Keys returns a snapshot, so removing entries inside
            // the loop does not disturb it.
            foreach (var key in FirstLevel.Keys.Where(k => pattern.EndsWith("*") ? k.StartsWith(pattern.TrimEnd('*')) : k == pattern))
            {
                RemoveFromFirstLevel(key);
            }
        }

        internal abstract void AddOrUpdateImplementation(string key, Cache cacheItem, TimeSpan cacheDuration);
        public abstract Cache Get(string key);
        public abstract Task<Cache> GetAsync(string key);
        public abstract IEnumerable<string> GetAllKeys(string pattern);
        public abstract void Remove(string key);
        public abstract void RemoveAll(string pattern);
        public abstract int GetCacheCount();
    }
}
