/*
 * Async contract for posting, updating and deleting news items and for updating channel
 * subscriptions in the sync engine.
 */
using System.Threading.Tasks;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;

namespace Noticeboard.IL.Managers
{
    public interface IReachSyncEngineConnectionManager
    {
        Task PostReachNews(NoticeboardNews newsItem);
        Task UpdateReachNews(NoticeboardNews newsItem);
        Task DeleteReachNews(NoticeboardNews newsItem);
        Task UpdateReachChannelSubscriptions(NoticeboardChannelSubscriptionConfig channelSubscription);
    }
}
