/*
 * Sets up shared test infrastructure once per run. The static constructor starts the
 * DirectoryStandIn on a loopback port and points AzureAD's graph and login URLs and AppUrl at it.
 * It also opens an HttpListener that queues each request body in WebHookCalls. Settings, Toggles
 * and Cache build fresh managers over the one Values collection. NewDatabase gives
 * MeldeviaContainer a new database file. Parallel test runs are disabled for the assembly, so
 * tests never touch these statics at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.IL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One set of app settings for the whole run (AzureCacheManager keeps them in statics), pointing at
    /// the Redis that scripts/with-redis.sh starts, the directory stand-in and a web hook listener, all on 127.0.0.1.
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// Tests can block on Take to wait for a web hook; each entry is one request body, in
        /// arrival order.
        /// </summary>
        public static readonly BlockingCollection<string> WebHookCalls = new BlockingCollection<string>();
        public static readonly NameValueCollection Values = new NameValueCollection
        {
            { "AzureCacheEndpoint", Environment.GetEnvironmentVariable("REDIS_ENDPOINT") },
            { "AzureCachePassword", Environment.GetEnvironmentVariable("REDIS_PASSWORD") },
            { "RedisCacheDatabaseId", "0" },
            { "RedisCacheValidateDatabaseIdVSAppUrl", "true" },
            { "AzureTenantname", "tenant.test" },
            { "AzureADClientID", "client" },
            { "AzureADKey", "secret" },
            { "MeldeviaRole:NoticeboardAdmins", "00000000-0000-0000-0000-000000000010" },
            { "DefaultPrincipalId", "1" },
            { "NotificationEnabled", "true" },
            { "NotificationViewId", "00000000-0000-0000-0000-0000000000ff" },
        };

        static Services()
        {
            // Port 0 lets the system pick a free port; the first bound URL plus a trailing slash
            // becomes the base for graph, login and AppUrl.
            var directory = DirectoryStandIn.Start("http://127.0.0.1:0", "directory.json").Urls.First() + "/";
            AzureAD.GraphUrl = directory;
            AzureAD.LoginUrl = directory;
            Values["AppUrl"] = directory;
            var listener = new HttpListener();
            // HttpListener accepts only prefixes that end with a slash.
            var url = $"http://127.0.0.1:{FreePort()}/hooks/";
            listener.Prefixes.Add(url);
            listener.Start();
            Values["WebHooksUrls"] = url;
            Task.Run(async () =>
            {
                // Runs for the life of the process; each body is read fully and queued before the
                // response closes with the default status.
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

        public static FeatureToggleManager Toggles
        {
            get { return new FeatureToggleManager(Settings); }
        }

        public static AzureCacheManager Cache()
        {
            return new AzureCacheManager(null, Settings, new Logger());
        }

        public static void NewDatabase()
        {
            // A GUID file name in the temp directory gives each call its own database.
            MeldeviaContainer.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var db = new MeldeviaContainer())
            {
                db.Database.EnsureCreated();
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system assign a free port, which is read back and then released, so
            // it is known free only at the moment of return.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
