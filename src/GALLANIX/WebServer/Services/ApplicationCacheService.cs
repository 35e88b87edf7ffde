/*
 * Wraps the framework's in-memory cache in a singleton that offers typed reads and two kinds of
 * writes: entries pinned against memory-pressure eviction, or entries that expire a set number of
 * seconds after being written. AddApplicationCacheService registers the memory cache too, so this
 * wrapper shares the container's single IMemoryCache with any other service that takes one.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    public enum ApplicationCacheEvictionRule
    {
        ValidUntilApplicationExit
    }

    /// <summary>
    /// Keys of the values the server keeps in the application cache.
    /// </summary>
    public class ApplicationCacheKeys
    {
        public string APP_CACHEKEY_HELPPAGE { get; } = "HelpPage";
        public string APP_CACHEKEY_ISMSP { get; } = "IsMSPCommcell";
        public string APP_CACHEKEY_ENTITYTYPENAMEMAP { get; } = "EntityTypeNameMap";
    }

    public interface IApplicationCacheService
    {
        ApplicationCacheKeys CacheKey { get; }
        bool TryGet<T>(string key, out T value);
        void Set(string key, object value, ApplicationCacheEvictionRule rule);
        void Set(string key, object value, int seconds);
    }

    public class ApplicationCacheService : IApplicationCacheService
    {
        private readonly IMemoryCache cache;

        public ApplicationCacheService(IMemoryCache cache)
        {
            this.cache = cache;
        }

        public ApplicationCacheKeys CacheKey { get; } = new ApplicationCacheKeys();

        public bool TryGet<T>(string key, out T value)
        {
            // A hit whose stored object isn't a T counts as a miss, so the cast below can't throw;
            // a string stored under a key and read with TryGet<bool> returns false with value
            // false, and a stored null also reads as a miss.
            bool found = cache.TryGetValue(key, out object cached) && cached is T;
            value = found ? (T)cached : default;
            return found;
        }

        public void Set(string key, object value, ApplicationCacheEvictionRule rule)
        {
            // NeverRemove only stops eviction under memory pressure and no expiry is set, so the
            // entry stays until its key is set again or removed.
            cache.Set(key, value, new MemoryCacheEntryOptions { Priority = CacheItemPriority.NeverRemove });
        }

        public void Set(string key, object value, int seconds)
        {
            // Absolute expiry from now: with seconds = 60 the entry goes a minute after this call,
            // however often it is read.
            cache.Set(key, value, TimeSpan.FromSeconds(seconds));
        }
    }

    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddApplicationCacheService(this IServiceCollection services)
        {
            return services.AddMemoryCache().AddSingleton<IApplicationCacheService, ApplicationCacheService>();
        }
    }
}
