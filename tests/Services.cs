using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One set of app settings for the whole run (AzureCacheManager keeps them in statics), pointing at
    /// the Redis that scripts/with-redis.sh starts and at a web hook listener on 127.0.0.1.
    /// </summary>
    public static class Services
    {
        public static readonly BlockingCollection<string> WebHookCalls = new BlockingCollection<string>();
        public static readonly NameValueCollection Values = new NameValueCollection
        {
            { "AzureCacheEndpoint", Environment.GetEnvironmentVariable("REDIS_ENDPOINT") },
            { "AzureCachePassword", Environment.GetEnvironmentVariable("REDIS_PASSWORD") },
            { "RedisCacheDatabaseId", "0" },
            { "RedisCacheValidateDatabaseIdVSAppUrl", "true" },
            { "AppUrl", "http://127.0.0.1/app" },
        };

        static Services()
        {
            var listener = new HttpListener();
            var url = $"http://127.0.0.1:{FreePort()}/hooks/";
            listener.Prefixes.Add(url);
            listener.Start();
            Values["WebHooksUrls"] = url;
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    WebHookCalls.Add(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.Close();
                }
            });
        }

        public static AppSettingsManager Settings
        {
            get { return new AppSettingsManager(Values); }
        }

        public static AzureCacheManager Cache()
        {
            return new AzureCacheManager(null, Settings, new Logger());
        }

        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
