/*
 * Contract for running a query through the cache and removing one cached key.
 */
using System;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface ICacheManager
    {
        T ExecuteCached<T>(Func<T> query, CacheDuration cacheDuration, CacheDuration firstLevelDuration, params string[] keyParts);
        void Remove(string key);
    }
}
