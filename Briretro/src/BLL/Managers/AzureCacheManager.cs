/*
 * Implements the cache base on Redis through StackExchange.Redis. The constructor copies settings
 * into static fields, and one process-wide connection reads them when it is first used, so an
 * instance must be constructed before Connection is touched. Keys get a configured suffix before
 * each Redis call. Values are written with Cache.Serialize and read back through BinaryFormatter.
 * Pattern removal clears the first-level cache, then deletes from Redis with a flush or a Lua
 * script, rewrites the database-owner marker, raises a cache-cleared webhook event and stamps the
 * translations key.
 */
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Authentication;
using System.Threading.Tasks;
using Briretro.BLL.Context;
using Briretro.BLL.Objects;
using Briretro.BLL.WebHooks.Events;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public class AzureCacheManager : CacheManagerBase
    {

        /// <summary>
        /// Static and overwritten by every constructor call, but endpoint, password and TLS
        /// settings take effect only for the first connection created.
        /// </summary>
        private static string _endpointUrl;
        private static string _password;
        private static string _keySuffix;
        private static string _databaseId;
        private static string _appUrl;
        private static string _azureCacheTlsProtocol;
        private static bool _validateDatabaseOwnerAppUrl = false;
        /// <summary>
        /// Key holding the app URL that has claimed this Redis database.
        /// </summary>
        private const string KEYDATABASEOWNER = "DatabaseIdOwner";
        /// <summary>
        /// Per-instance handle, created on first use by AzureCache.
        /// </summary>
        private IDatabase _azureCache;
        private static object firstLevelCacheObj = new object();
        /// <summary>
        /// Gets the database Id.
        /// </summary>
        /// <value>
        /// The database.
        /// </value>
        public static int DatabaseId
        {
            get
            {
                if (string.IsNullOrEmpty(_databaseId)) //Before the first request, the _databaseId won't be set
                {
                    return 0;
                }
                return Convert.ToInt32(_databaseId);
            }
        }

        private object AsyncState = new object();

        /// <summary>
        /// With its default thread-safety mode, Lazy runs the factory once for all threads. If the
        /// factory throws, the same exception is rethrown on every later access.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> LazyConnection = new Lazy<ConnectionMultiplexer>(() =>
        {
            var options = new ConfigurationOptions()
            {
                Ssl = true,
                Password = _password,
                AllowAdmin = true
            };
            // TLS 1.2 unless the setting is exactly "1.1" or "1.0"; any other value keeps 1.2.
            options.SslProtocols = SslProtocols.Tls12;
            if (_azureCacheTlsProtocol != null)
            {
                if (_azureCacheTlsProtocol == "1.1")
                {
                    options.SslProtocols = SslProtocols.Tls11;
                }
                else if (_azureCacheTlsProtocol == "1.0")
                {
                    options.SslProtocols = SslProtocols.Tls;
                }
            }
            options.EndPoints.Add(_endpointUrl);


            var connection = ConnectionMultiplexer.Connect(options);
            // Throwing here stops the connection from being created, so every cache call then
            // fails. An empty marker is claimed by writing this app's URL.
            if (_validateDatabaseOwnerAppUrl)
            {
                //Validate if this appUrl correspondes to the DatabaseId
                var redisDatabaseOwner = connection.GetDatabase(DatabaseId).Get<string>(KEYDATABASEOWNER);
                if (!string.IsNullOrEmpty(redisDatabaseOwner) && !redisDatabaseOwner.Equals(_appUrl))
                {
                    throw new Exception("Please check the RedisCacheDatabaseId, it looks like it's for another meldevia instance!");
                }
                if (string.IsNullOrEmpty(redisDatabaseOwner))
                {
                    connection.GetDatabase(DatabaseId).Set(KEYDATABASEOWNER, _appUrl);
                }
            }
            return connection;
        });

        public AzureCacheManager(IContextData contextInfo, IAppSettingsManager appSettingsManager, ILogger logger)
            : base(contextInfo, appSettingsManager, logger)
        {
            _endpointUrl = appSettingsManager.GetAppSetting("AzureCacheEndpoint");
            _password = appSettingsManager.GetAppSetting("AzureCachePassword");
            _keySuffix = appSettingsManager.GetAppSetting("RedisCacheSuffix");
            _databaseId = appSettingsManager.GetAppSetting("RedisCacheDatabaseId");
            _validateDatabaseOwnerAppUrl = appSettingsManager.GetAppSetting("RedisCacheValidateDatabaseIdVSAppUrl")?.Equals("true", StringComparison.InvariantCulture) ?? false;
            _azureCacheTlsProtocol = appSettingsManager.GetAppSetting("RedisCacheTlsProtocol");
            _appUrl = appSettingsManager.AppUrl;
        }

        private IDatabase AzureCache
        {
            get
            {
                if (_azureCache == null)
                {
                    // The instance's AsyncState object is handed to GetDatabase as its async-state
                    // argument.
                    _azureCache = Connection.GetDatabase(DatabaseId, AsyncState);
                }
                return _azureCache;
            }
        }

        public static ConnectionMultiplexer Connection
        {
            get
            {
                return LazyConnection.Value;
            }
        }



        internal override void AddOrUpdateImplementation(string key, Cache cacheItem, TimeSpan cacheDuration)
        {
            key = ModifyKeyWithSuffix(key);
            // FireAndForget returns without waiting for Redis, so a failed write is never reported
            // to the caller. The entry expires after cacheDuration.
            AzureCache.StringSet(key, cacheItem.Serialize(), cacheDuration, When.Always, CommandFlags.FireAndForget);
        }


        public override Cache Get(string key)
        {
            key = ModifyKeyWithSuffix(key);
            try
            {
                // Any read or cast failure is treated as a cache miss.
                return (Cache)AzureCache.Get(key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async override Task<Cache> GetAsync(string key)
        {
            key = ModifyKeyWithSuffix(key);
            try
            {
                // A missing key gives HasValue false, and both that and any exception end in null.
                var value = await AzureCache.StringGetAsync(key);
                if (value.HasValue)
                {
                    byte[] cachedBytes = value;
                    return DeserializeValue<Cache>(cachedBytes);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The bytes go through a BinaryFormatter round trip. A null input gives default(T), and a
        /// stored object of another type fails the cast.
        /// </summary>
        private T DeserializeValue<T>(byte[] input)
        {
            if (input == null)
            {
                return default(T);
            }
            T data;
            using (var memStream = new MemoryStream())
            {
                var binForm = new BinaryFormatter();
                memStream.Write(input, 0, input.Length);
                memStream.Position = 0;
                data = (T)binForm.Deserialize(memStream);
            }
            return data;
        }

        public override IEnumerable<string> GetAllKeys(string pattern)
        {
            List<string> keys = new List<string>();
            // Makes the pattern a prefix match, so "user" becomes "user*". The suffix is not
            // added, and returned keys still carry it.
            if (!pattern.EndsWith("*"))
            {
                pattern += "*";
            }
            // Only the first endpoint is scanned, in pages of 10 keys.
            var enumerator = Connection.GetServer(Connection.GetEndPoints().First()).Keys(DatabaseId, pattern, 10).GetEnumerator();
            while (enumerator.MoveNext())
            {
                keys.Add(enumerator.Current.ToString());
            }

            return keys;
        }

        public override void Remove(string key)
        {
            // The first level is keyed without the suffix, so it is cleared before the key is
            // changed.
            RemoveFromFirstLevel(key);
            key = ModifyKeyWithSuffix(key);
            AzureCache.KeyDelete(key, CommandFlags.FireAndForget);
        }

        public override void RemoveAll(string pattern)
        {
            //Keys on memory cache duration timer
            RemoveAllFromFirstLevel(pattern);

            // we have to append the wildcard here for the prefixed server lookup to apply & only single connection supported for keys command
            if (!pattern.EndsWith("*"))
            {
                pattern = pattern + "*";
            }
            // Flushing removes every key in the database, including the owner marker and any
            // SPContextKey entries.
            if (pattern == "*")
            {
                //Clear everything
                Connection.GetServer(Connection.GetEndPoints().First()).FlushDatabase(DatabaseId, CommandFlags.FireAndForget);
            }
            else
            {

                // uses the Lua command as the keys wild card combined with SCAN command in StackExchange.redis lib is not working properly & may hang
                try
                {
                    // Deletes every match except keys containing SPContextKey. Errors are logged,
                    // not rethrown.
                    var removeWithMatchPattern = LuaScript.Prepare("for _,k in ipairs(redis.call('keys',@pattern)) do if (string.find(k, 'SPContextKey') == nil) then redis.call('del',k) end end");
                    AzureCache.ScriptEvaluate(removeWithMatchPattern, new { pattern = pattern});
                }
                catch (Exception ex)
                {
                    _logger.Error("Error removing all with pattern: " + pattern, ex);
                }
            }
            // Restores the owner marker, which a flush or a matching pattern may have deleted.
            AzureCache.Set(KEYDATABASEOWNER, _appUrl);
            // fire event to say cache cleared
            _webHooksInvoker.Value.InvokeAsync(new CacheClearedEvent(pattern));

            // notify on translations remove
            var translationsCacheKey = "MeldeviaTranslationsCache";
            // Written after the removal, with a persistent duration, so the clear itself cannot
            // delete this timestamp.
            this.AddOrUpdate(translationsCacheKey, DateTime.UtcNow, CacheDuration.Persist.TimeSpan);
        }

        /// <summary>
        /// Appends the suffix once: with suffix "_p", "abc" becomes "abc_p". A key that already
        /// contains the suffix anywhere is left as it is, so repeated calls are harmless.
        /// </summary>
        private string ModifyKeyWithSuffix(string key)
        {
            if (string.IsNullOrEmpty(_keySuffix)) //Before the first request, the _keySuffix won't be set
            {
                return key;
            }
            if (key.Contains(_keySuffix))
            {
                return key;
            }
            return key + _keySuffix;
        }

        public override int GetCacheCount()
        {
            // Counts every key in the database through paged scans, without filtering by suffix.
            return Connection.GetServer(Connection.GetEndPoints().First()).Keys(DatabaseId, "*", 10).Count();
        }
    }
}
