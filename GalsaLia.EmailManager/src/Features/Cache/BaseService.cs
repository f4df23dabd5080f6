/*
 * Gives derived services a private in-memory cache and error logging through the static Serilog
 * logger. Derived classes store results with AddToCache and read them back with GetFromCache under
 * their own string keys. Each entry expires at a fixed time, the configured number of minutes
 * after it was stored. ClearCache throws away every entry by disposing the cache and creating a
 * new one.
 */
using System;
using System.Runtime.Caching;
using Serilog;

namespace GalsaLia.EmailManager.Features.Cache
{
    public class BaseService
    {
        #region Constructors

        protected BaseService(int memoryCacheTtlInMinutes)
        {
            _cacheTtlInMinutes = memoryCacheTtlInMinutes;
        }

        #endregion

        #region Protected Methods

        protected void LogFailure(string failure)
        {
            Log.Error(failure);
        }

        /// <summary>
        /// Removes an existing entry first because MemoryCache.Add does not overwrite a key that is
        /// already present. If Add still fails, only a warning is logged and the value is returned
        /// uncached.
        /// </summary>
        protected T AddToCache<T>(T value, string key)
        {
            if (_memoryCache.Contains(key))
            {
                _memoryCache.Remove(key);
            }

            // Expiry is absolute: a TTL of 10 drops the entry ten minutes after this call, however
            // often it is read.
            if (!_memoryCache.Add(key, value, DateTimeOffset.Now.AddMinutes(_cacheTtlInMinutes)))
            {
                Log.Warning("Failed to add value to cache with key {key}", key);
            }

            return value;
        }

        /// <summary>
        /// Returns null both when the key is missing and when the stored value is not a T, so
        /// callers treat either case as a cache miss.
        /// </summary>
        protected T GetFromCache<T>(string key) where T : class
        {
            var cacheItem = _memoryCache.GetCacheItem(key);

            if (cacheItem == null)
            {
                Log.Debug("Unable to find any cached items");
            }

            return cacheItem?.Value as T;
        }

        /// <summary>
        /// Any entry added before this call is gone afterwards, because the disposed cache is
        /// replaced by an empty one.
        /// </summary>
        public void ClearCache()
        {
            _memoryCache.Dispose();
            _memoryCache = new MemoryCache("Services");
        }

        #endregion

        #region Constants and Fields

        private readonly int _cacheTtlInMinutes;

        private MemoryCache _memoryCache = new MemoryCache("Services");

        #endregion
    }
}
