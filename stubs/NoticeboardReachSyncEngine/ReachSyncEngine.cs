// Stand-in for the reach sync engine, which pushes noticeboard news and channel subscriptions to the Reach
// service; this one keeps them in memory.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;

namespace NoticeboardReachSyncEngine.Model.NoticeboardModel
{
    public class NoticeboardNews
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class NoticeboardChannelSubscriptionConfig
    {
        public Guid ViewId { get; set; }
        public List<int> ChannelIds { get; set; }
    }
}

namespace NoticeboardReachSyncEngine.Managers
{
    public interface INewsSyncManager
    {
        Task PostNoticeboardItemWithReach(NoticeboardNews news);
        Task UpdateNoticeboardItemWithReach(NoticeboardNews news);
        Task DeleteNoticeboardItemWithReach(NoticeboardNews news);
    }

    public interface ISubscriptionSyncManager
    {
        Task<int> UpdateReachSubscriptions(NoticeboardChannelSubscriptionConfig config);
    }

    public class ReachSyncEngine : INewsSyncManager, ISubscriptionSyncManager
    {
        public readonly Dictionary<int, NoticeboardNews> News = new Dictionary<int, NoticeboardNews>();
        public readonly Dictionary<Guid, List<int>> Subscriptions = new Dictionary<Guid, List<int>>();

        public async Task PostNoticeboardItemWithReach(NoticeboardNews news)
        {
            News[news.Id] = news;
        }

        public async Task UpdateNoticeboardItemWithReach(NoticeboardNews news)
        {
            News[Posted(news).Id] = news;
        }

        public async Task DeleteNoticeboardItemWithReach(NoticeboardNews news)
        {
            News.Remove(Posted(news).Id);
        }

        public async Task<int> UpdateReachSubscriptions(NoticeboardChannelSubscriptionConfig config)
        {
            Subscriptions[config.ViewId] = new List<int>(config.ChannelIds ?? throw new ArgumentNullException(nameof(config.ChannelIds)));
            return Subscriptions[config.ViewId].Count;
        }

        private NoticeboardNews Posted(NoticeboardNews news)
        {
            return News.ContainsKey(news.Id) ? news : throw new KeyNotFoundException("News " + news.Id + " was never posted");
        }
    }
}
