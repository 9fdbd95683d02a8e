/*
 * Forwards noticeboard news create, update and delete calls to a news sync manager, and channel
 * subscription updates to a subscription sync manager, both given through the constructor. The
 * news methods only await the call, so their exceptions reach the caller unlogged. The
 * subscription path logs the sync result on success, and logs then rethrows on failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using AutoMapper;
using Newtonsoft.Json.Linq;
using Noticeboard.IL;
using Noticeboard.IL.Managers;
using NoticeboardReachSyncEngine.Managers;
using NoticeboardReachSyncEngine.Model;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;
using Briretro.BLL.Managers;


namespace Noticeboard.BLL.Managers
{
    public class ReachSyncEngineConnectionManager : IReachSyncEngineConnectionManager
    {
        private readonly INewsSyncManager _newsSyncManager;
        private readonly ISubscriptionSyncManager _subscriptionSyncManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Arguments are stored without null checks, so a null dependency only fails once a method
        /// using it runs.
        /// </summary>
        public ReachSyncEngineConnectionManager(INewsSyncManager newsSyncManager, ILogger logger, ISubscriptionSyncManager subscriptionSyncManager)
        {
            _newsSyncManager = newsSyncManager;
            _logger = logger;
            _subscriptionSyncManager = subscriptionSyncManager;
        }

        public async Task PostReachNews(NoticeboardNews newsItem)
        {
            await _newsSyncManager.PostNoticeboardItemWithReach(newsItem); 
        }

        public async Task UpdateReachNews(NoticeboardNews newsItem)
        {
            await _newsSyncManager.UpdateNoticeboardItemWithReach(newsItem);
        }

        public async Task DeleteReachNews(NoticeboardNews newsItem)
        {
            await _newsSyncManager.DeleteNoticeboardItemWithReach(newsItem);
        }

        public async Task UpdateReachChannelSubscriptions(NoticeboardChannelSubscriptionConfig channelSubscription)
        {
            try
            {
                // The result only feeds the log message; nothing is returned to the caller.
                var result = await _subscriptionSyncManager
                    .UpdateReachSubscriptions(channelSubscription);
                _logger.Info($"View {channelSubscription.ViewId} Reach channel sync complete: {result}");
            }
            catch (Exception ex)
            {
                _logger.Error("Failure to update from within Reach Sync Engine", ex);
                // A bare throw keeps the original stack trace, and the caller still sees the
                // failure after it is logged.
                throw;
            }

        }
    }
}
