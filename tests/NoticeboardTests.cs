/*
 * Tests Noticeboard managers, with Services.NewDatabase rebuilding the database before each test
 * of the classes that seed data. It covers NotificationManager's overview for anna and its cache
 * clearing, and RssManager's import of feed.xml into item DTOs. It also covers the Noticeboard
 * RightsManager's admin checks through the Azure AD manager, and ReachSyncEngineConnectionManager
 * forwarding to the in-memory ReachSyncEngine. The last class is its own ILogger, so what the
 * manager logs lands in a list that the assertions read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using NoticeboardReachSyncEngine.Managers;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;
using Xunit;

namespace Tests
{
    public class NotificationManagerTests
    {
        private static readonly Guid View = Guid.Parse(Services.Values["NotificationViewId"]);
        private readonly AzureCacheManager _cache = Services.Cache();
        private readonly List<int> _expectedChannels;

        public NotificationManagerTests()
        {
            Services.NewDatabase();
            var anna = new Principal { PrincipalID = 1, LoginName = "anna@tenant.test" };
            var other = new Principal { PrincipalID = 2, LoginName = "other@tenant.test" };
            // anna follows only Followed child; Mandatory and Suggested count without a follow;
            // Closed is mandatory but readable only by other; Plain is merely the parent of the
            // followed channel and is expected to stay out.
            var mandatory = new Channel { ViewId = View, Title = "Mandatory", IsMandatory = true };
            var followed = new Channel { ViewId = View, Title = "Followed child", Followers = { anna } };
            var suggested = new Channel { ViewId = View, Title = "Suggested", IsSuggested = true };
            var closed = new Channel { ViewId = View, Title = "Closed", IsMandatory = true, Readers = { other } };
            var plain = new Channel { ViewId = View, Title = "Plain", Childs = { followed } };
            var past = DateTime.Now.AddDays(-1);
            using (var db = new MeldeviaContainer())
            {
                // Mention is read but mentions anna, so it shows only under mentions. News is
                // unread on a followed channel. Commented was read before other's later comment.
                // Own comment was read after other's comment, and the later comment is anna's own,
                // so nothing is unread there. Closed mentions anna on a channel she can't read,
                // Plain sits on an unfollowed parent, and Future starts tomorrow, so all three are
                // expected nowhere.
                db.AddRange(
                    new Item { Heading = "Mention", StartDate = past, Channels = { mandatory }, Reads = { new ItemRead { PrincipalID = 1, ReadDate = past } }, Mentions = { new Mention { PrincipalID = 1 } } },
                    new Item { Heading = "News", StartDate = past, Channels = { followed } },
                    new Item { Heading = "Commented", StartDate = past, Channels = { suggested }, Reads = { new ItemRead { PrincipalID = 1, ReadDate = past } },
                        Comments = { new Comment { PrincipalID = 2, Created = past.AddHours(1) }, new Comment { PrincipalID = 1, Created = past.AddHours(2) } } },
                    new Item { Heading = "Own comment", StartDate = past, Channels = { suggested }, Reads = { new ItemRead { PrincipalID = 1, ReadDate = past.AddHours(2) } },
                        Comments = { new Comment { PrincipalID = 2, Created = past.AddHours(1) }, new Comment { PrincipalID = 1, Created = past.AddHours(3) } } },
                    new Item { Heading = "Closed", StartDate = past, Channels = { closed }, Mentions = { new Mention { PrincipalID = 1 } } },
                    new Item { Heading = "Plain", StartDate = past, Channels = { plain } },
                    new Item { Heading = "Future", StartDate = DateTime.Now.AddDays(1), Channels = { mandatory } });
                db.SaveChanges();
            }
            // Ids are read after SaveChanges, which fills the generated keys; Closed and Plain are
            // not in the expected list.
            _expectedChannels = new List<int> { mandatory.Id, followed.Id, suggested.Id };
        }

        /// <summary>
        /// The settings go only to SettingsManager; the empty collection in the disabled test
        /// yields empty lists, so Services.Values holds what turns notifications on.
        /// </summary>
        private NotificationManager Manager(NameValueCollection settings)
        {
            var principals = new PrincipalManager(new UserInfo("anna@tenant.test"), Services.Settings);
            return new NotificationManager(new SocialManager(), new ItemManager(), new UserInfo("anna@tenant.test"), _cache,
                new SettingsManager(new AppSettingsManager(settings)), new ChannelManager(principals), principals);
        }

        /// <summary>
        /// The overview's parts are read by property name through reflection.
        /// </summary>
        private static List<string> Headings(object overview, string part)
        {
            return ((List<ItemDto>)overview.GetType().GetProperty(part).GetValue(overview)).Select(i => i.Heading).ToList();
        }

        [Fact]
        public void OverviewHoldsUnreadItemsOfFollowedReadableChannels()
        {
            var overview = Manager(Services.Values).GetNotificationOverview(View);

            Assert.Equal(new[] { "Mention" }, Headings(overview, "Mentions"));
            Assert.Equal(new[] { "News" }, Headings(overview, "UnreadNews"));
            Assert.Equal(new[] { "Commented" }, Headings(overview, "UnreadComments"));
            // Both lists are sorted first, so only the set of ids is checked.
            Assert.Equal(_expectedChannels.OrderBy(i => i), ((List<int>)overview.GetType().GetProperty("Channels").GetValue(overview)).OrderBy(i => i));
        }

        [Fact]
        public void DisabledNotificationsGiveEmptyLists()
        {
            var overview = Manager(new NameValueCollection()).GetNotificationOverview(View);

            Assert.All(new[] { "Mentions", "UnreadNews", "UnreadComments" }, part => Assert.Empty(Headings(overview, part)));
            Assert.Empty((List<int>)overview.GetType().GetProperty("Channels").GetValue(overview));
        }

        [Fact]
        public void ClearCacheRemovesTheOverviewOfTheViewOrTheNotificationView()
        {
            var otherView = Guid.NewGuid();
            _cache.AddOrUpdate($"NotificationOverview, user:anna@tenant.test, view:{otherView}", 1, TimeSpan.FromMinutes(1));
            _cache.AddOrUpdate($"NotificationOverview, user:anna@tenant.test, view:{View}", 1, TimeSpan.FromMinutes(1));

            // ClearCache with a view removes just that view's entry; with null it removes the
            // entry of the NotificationViewId view.
            Manager(Services.Values).ClearCache(otherView);
            Assert.Null(_cache.Get($"NotificationOverview, user:anna@tenant.test, view:{otherView}"));
            Assert.NotNull(_cache.Get($"NotificationOverview, user:anna@tenant.test, view:{View}"));
            Manager(Services.Values).ClearCache(null);
            Assert.Null(_cache.Get($"NotificationOverview, user:anna@tenant.test, view:{View}"));
        }
    }

    public class RssManagerTests
    {
        public RssManagerTests()
        {
            Services.NewDatabase();
            using (var db = new MeldeviaContainer())
            {
                // The only principal; the import is expected to credit it as author.
                db.Principals.Add(new Principal { PrincipalID = 1, LoginName = "robot", DisplayName = "Feed robot" });
                db.SaveChanges();
            }
        }

        private static Dictionary<string, ItemDto> Import(DateTime fromDate)
        {
            var principals = new PrincipalManager(new UserInfo("anna@tenant.test"), Services.Settings);
            var manager = new RssManager(principals, new Logger(), new ItemManager(), new ChannelManager(principals), new ContentTypeManager());
            // Items are keyed by heading, so ToDictionary would throw on a repeated heading; one
            // item's heading is empty.
            return manager.GetExternalData(new ExternalChannelDto { Id = 7, Source = "feed.xml" }, null, fromDate).ToDictionary(i => i.Heading);
        }

        [Fact]
        public void ImportFindsPicturesLinksAndAuthor()
        {
            // default(DateTime) as fromDate keeps every item.
            var items = Import(default(DateTime));
            Func<string, string, string> metadata = (heading, key) => (string)JObject.Parse(items[heading].Metadata)[key];

            // Expected picture per heading, in order; the item without guid or link has none.
            Assert.Equal(new[] { "http://127.0.0.1/a.jpg", "http://127.0.0.1/b.png", "http://127.0.0.1/c.gif?size=2", "http://127.0.0.1/d.svg", "http://127.0.0.1/e.jpeg", null },
                new[] { "Thumbnail", "Enclosure", "Encoded", "Description img", "Future bare URL", "No guid, no link" }.Select(h => metadata(h, "picture")));
            Assert.Equal("http://127.0.0.1/a", metadata("Thumbnail", "ItemUrl"));
            Assert.Null(metadata("No guid, no link", "ItemUrl"));
            Assert.Equal("Only a description", items[""].Content);
            // Its StartDate is expected to be the import time, within the last minute.
            Assert.InRange(items["Future bare URL"].StartDate, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // Author is the seeded robot, the content type is named RSS, and the only channel is
            // the one with Id 7 passed in.
            Assert.Equal(("Feed robot", "RSS", 7), (items["Thumbnail"].Author.DisplayName, items["Thumbnail"].ContentType.Name, items["Thumbnail"].Channels.Single().Id));
        }

        [Fact]
        public void FromDateKeepsOnlyLaterItems()
        {
            // Only items later than fromDate remain; headings are sorted, as the dictionary's key
            // order is not defined.
            Assert.Equal(new[] { "Description img", "Future bare URL", "No guid, no link" }, Import(new DateTime(2024, 1, 3, 12, 0, 0)).Keys.OrderBy(h => h));
        }
    }

    public class NoticeboardRightsManagerTests
    {
        private static Noticeboard.BLL.Managers.RightsManager Rights(string loginName)
        {
            var directory = new AzureADManager(Services.Settings, Services.Cache(), new Logger(), Services.Toggles);
            // The Noticeboard RightsManager wraps the Briretro one, which gets the login and the
            // Azure AD manager.
            return new Noticeboard.BLL.Managers.RightsManager(new Briretro.BLL.Managers.RightsManager(new UserInfo(loginName), directory, Services.Settings));
        }

        [Fact]
        public void NoticeboardAdminsGroupGivesAdminRightsOnly()
        {
            // anna is expected to be a noticeboard admin but not an insights admin; carl is
            // neither.
            Assert.Equal((true, false), (Rights("anna@tenant.test").IsCurrentUserNoticeboardAdmin(), Rights("anna@tenant.test").IsCurrentUserNoticeboardInsightsAdmin()));
            Assert.Equal((false, false), (Rights("carl@tenant.test").IsCurrentUserNoticeboardAdmin(), Rights("carl@tenant.test").IsCurrentUserNoticeboardInsightsAdmin()));
        }
    }

    /// <summary>
    /// Each logger call appends its level and message to _logged, and Error with an exception adds
    /// the exception's type name.
    /// </summary>
    public class ReachSyncEngineConnectionManagerTests : ILogger
    {
        private readonly ReachSyncEngine _engine = new ReachSyncEngine();
        private readonly List<string> _logged = new List<string>();

        private ReachSyncEngineConnectionManager Manager
        {
            // Each access builds a new manager, but all share this logger and _engine, which is
            // passed as both the news and the subscription sync manager.
            get { return new ReachSyncEngineConnectionManager(_engine, this, _engine); }
        }

        [Fact]
        public async Task NewsReachesTheEngineAndFailuresStayUnlogged()
        {
            await Manager.PostReachNews(new NoticeboardNews { Id = 1, Title = "First" });
            await Manager.UpdateReachNews(new NoticeboardNews { Id = 1, Title = "Changed" });
            Assert.Equal("Changed", _engine.News[1].Title);
            await Manager.DeleteReachNews(new NoticeboardNews { Id = 1 });
            Assert.Empty(_engine.News);
            // Updating news 2, never posted, makes the engine throw KeyNotFoundException, which
            // the manager is expected to pass on without logging.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => Manager.UpdateReachNews(new NoticeboardNews { Id = 2 }));
            Assert.Empty(_logged);
        }

        [Fact]
        public async Task SubscriptionUpdateLogsItsCountOrItsFailure()
        {
            var view = Guid.NewGuid();
            await Manager.UpdateReachChannelSubscriptions(new NoticeboardChannelSubscriptionConfig { ViewId = view, ChannelIds = new List<int> { 4, 5 } });
            // Two channel ids give the count 2 in the Info entry.
            Assert.Equal($"Info View {view} Reach channel sync complete: 2", _logged.Single());
            await Assert.ThrowsAsync<ArgumentNullException>(() => Manager.UpdateReachChannelSubscriptions(new NoticeboardChannelSubscriptionConfig { ViewId = view }));
            // A config without ChannelIds makes the engine throw ArgumentNullException, which is
            // expected to be both logged as Error and rethrown.
            Assert.Equal("Error Failure to update from within Reach Sync Engine ArgumentNullException", _logged.Last());
        }

        public void Info(string message) => _logged.Add("Info " + message);
        /// <summary>
        /// Warn and the three-argument Error keep only the message.
        /// </summary>
        public void Warn(string message, Exception exception) => _logged.Add("Warn " + message);
        public void Error(string message, Exception exception) => _logged.Add("Error " + message + " " + exception.GetType().Name);
        public void Error(string message, string stackTrace, string source) => _logged.Add("Error " + message);
    }
}
