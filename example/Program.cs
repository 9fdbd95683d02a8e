/*
 * Seeds a fresh SQLite database with one principal and one channel and imports RSS items into it.
 * It then runs a directory search, an admin role check, a Redis round trip and the notification
 * overview, printing each result.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.IL;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;

/// <summary>
/// Does a host's part: wires the real classes from a few settings and prints what each job gives.
/// Arguments: an RSS feed file and the URL of the directory stand-in; Redis comes from scripts/with-redis.sh.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Both directory endpoints point at the URL given as the second argument.
        AzureAD.GraphUrl = AzureAD.LoginUrl = args[1];
        // A new view id on each run scopes both the channel and the notification view.
        var view = Guid.NewGuid();
        // These are the keys the managers read: the Redis endpoint and password from environment
        // variables, the admin role's group id, default principal 1, and notifications switched on
        // for this view.
        var settings = new AppSettingsManager(new NameValueCollection
        {
            { "AppUrl", args[1] }, { "AzureTenantname", "tenant.test" }, { "AzureADClientID", "example" }, { "AzureADKey", "example" },
            { "AzureCacheEndpoint", Environment.GetEnvironmentVariable("REDIS_ENDPOINT") },
            { "AzureCachePassword", Environment.GetEnvironmentVariable("REDIS_PASSWORD") }, { "RedisCacheDatabaseId", "0" },
            { "MeldeviaRole:NoticeboardAdmins", "00000000-0000-0000-0000-000000000010" }, { "DefaultPrincipalId", "1" },
            { "NotificationEnabled", "true" }, { "NotificationViewId", view.ToString() }
        });
        var logger = new Logger();
        var user = new UserInfo("anna@tenant.test");
        // The same cache backs the directory manager, the notifications and the Redis round trip
        // below.
        var cache = new AzureCacheManager(null, settings, logger);
        var directory = new AzureADManager(settings, cache, logger, new FeatureToggleManager(settings));
        var principals = new PrincipalManager(user, settings);
        // Set before any context exists, because each context reads it when configured. A new temp
        // folder gives each run an empty database.
        MeldeviaContainer.ConnectionString = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("meldevia").FullName, "meldevia.db");

        var rss = new RssManager(principals, logger, new ItemManager(), new ChannelManager(principals), new ContentTypeManager());
        using (var db = new MeldeviaContainer())
        {
            // Creates the schema, including the seeded RSS content type.
            db.Database.EnsureCreated();
            // Id 1 matches DefaultPrincipalId, and the login matches the current user, so
            // GetCurrentPrincipal finds this row.
            db.Principals.Add(new Principal { PrincipalID = 1, LoginName = user.LoginName, DisplayName = "Anna Admin" });
            var channel = new Channel { ViewId = view, Title = "News", IsMandatory = true };
            db.Channels.Add(channel);
            // Saving assigns channel.Id, which the import below needs.
            db.SaveChanges();
            // default(DateTime) is the earliest possible date, so no lower bound is asked for.
            var imported = rss.GetExternalData(new ExternalChannelDto { Id = channel.Id, Source = args[0] }, null, default(DateTime));
            Console.WriteLine($"RSS import of {args[0]}:");
            // Metadata is JSON text, and its picture property is printed.
            imported.ForEach(i => Console.WriteLine($"  {i.StartDate:yyyy-MM-dd} {i.Heading}, picture {JObject.Parse(i.Metadata)["picture"]}"));
            // Channels = { channel } adds to the entity's initialized list, so saving links each
            // item to the channel.
            db.Items.AddRange(imported.Select(i => new Item { Heading = i.Heading, Content = i.Content, StartDate = i.StartDate, ExternalID = i.ExternalID, Metadata = i.Metadata, Channels = { channel } }));
            db.SaveChanges();
        }

        Console.WriteLine("Directory search for 'b': " + string.Join(", ", directory.SearchUsers("b").Select(u => $"{u.DisplayName} <{u.Email}>")));
        // The noticeboard rights check delegates to the role check against the directory.
        var rights = new Noticeboard.BLL.Managers.RightsManager(new Briretro.BLL.Managers.RightsManager(user, directory, settings));
        Console.WriteLine($"{user.LoginName} is noticeboard admin: {rights.IsCurrentUserNoticeboardAdmin()}");

        // Writes through to Redis; AddOrUpdate first drops any first-level copy of the key.
        cache.AddOrUpdate("Example:greeting", "Hello from Redis", TimeSpan.FromMinutes(1));
        Console.WriteLine("Cached value read back: " + cache.Get("Example:greeting").Value);

        var notifications = new NotificationManager(new SocialManager(), new ItemManager(), user, cache, new SettingsManager(settings), new ChannelManager(principals), principals);
        Console.WriteLine("Notification overview:");
        // Each property of the overview prints as one line: item objects show their Heading and
        // other values their text.
        foreach (var part in JObject.FromObject(notifications.GetNotificationOverview(view)).Properties())
        {
            Console.WriteLine($"  {part.Name}: " + string.Join(", ", part.Value.Select(v => v is JObject item ? (string)item["Heading"] : v.ToString())));
        }
    }
}
