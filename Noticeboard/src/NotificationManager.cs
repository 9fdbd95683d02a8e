/*
 * Builds a per-user notification overview for one view. It first resolves the channel ids the user
 * may read and has as mandatory, suggested or personally selected, then fetches mentions, unread
 * items and comment overviews for those channels in parallel and merges them into one anonymous
 * object. When notifications are disabled in settings, the four lists stay empty. ClearCache
 * removes the overview entry keyed by login name and view id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Noticeboard.BLL.Objects;
using Briretro.BLL.Extensions;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class NotificationManager
    {
        private readonly SocialManager _socialManager;
        private readonly ItemManager _itemManager;
        private readonly IUserInfo _userInfo;
        private readonly ICacheManager _cacheManager;
        private readonly SettingsManager _settingsManager;
        private readonly ChannelManager _channelManager;
        private readonly PrincipalManager _principalManager;

        public NotificationManager(SocialManager socialManager, ItemManager itemManager, IUserInfo userInfo, ICacheManager cacheManager, SettingsManager settingsManager, ChannelManager channelManager, PrincipalManager principalManager)
        {
            _socialManager = socialManager;
            _itemManager = itemManager;
            _userInfo = userInfo;
            _cacheManager = cacheManager;
            _settingsManager = settingsManager;
            _channelManager = channelManager;
            _principalManager = principalManager;
        }

        public object GetNotificationOverview(Guid viewId)
        {
            var overview = new
            {
                Mentions = new List<ItemDto>(),
                UnreadNews = new List<ItemDto>(),
                UnreadComments = new List<ItemDto>(),
                Channels = new List<int>()
            };
            if (_settingsManager.NotificationEnabled)
                using (var db = new MeldeviaContainer())
                {
                    // The channel ids are computed once and passed to all three queries, so each
                    // query filters on the same set, which is also returned as Channels.
                    var channels = GetRelatedChannelIds(viewId, db);
                    int currentUserId = _principalManager.GetCurrentPrincipal().PrincipalID;
                    var t1 = Briretro.BLL.Extensions.TaskExtensions.RunWithContext(() => _socialManager.GetMentionsOverview(viewId, currentUserId, channels));
                    var t2 = Briretro.BLL.Extensions.TaskExtensions.RunWithContext(() => _itemManager.GetUnreadItems(viewId, currentUserId, channels));
                    var t3 = Briretro.BLL.Extensions.TaskExtensions.RunWithContext(() => _socialManager.GetCommentOverview(viewId, currentUserId, channels));
                    // WaitAll blocks until all three tasks finish, so reading Result afterwards
                    // does not block. If any task faults, WaitAll throws and no list is filled.
                    Task.WaitAll(t1, t2, t3);
                    overview.Mentions.AddRange(t1.Result);
                    overview.UnreadNews.AddRange(t2.Result);
                    overview.UnreadComments.AddRange(t3.Result);
                    overview.Channels.AddRange(channels);
                }
            return overview;
        }

        public void ClearCache(Guid? viewId)
        {
            if (!_settingsManager.NotificationEnabled)
                return;

            // When viewId is null, the Guid.Empty default is replaced at once, so a missing view
            // always maps to NotificationViewId.
            Guid id = viewId ?? Guid.Empty;
            if (!viewId.HasValue)
                id = _settingsManager.NotificationViewId;

            _cacheManager.Remove(GetCacheKey(id));
        }

        private string GetCacheKey(Guid viewId)
        {
            // The login name is part of the key, so each user has a separate entry per view.
            return $"NotificationOverview, user:{_userInfo.LoginName}, view:{viewId}";
        }

        public List<int> GetRelatedChannelIds(Guid viewId, MeldeviaContainer db)
        {
            // Loads the view's channels with the manager's flag set, then keeps only readable
            // channels. It flattens the child tree through Childs and keeps any channel that is
            // mandatory, suggested or personally selected for the current user, whether or not its
            // parent also matches.
            var channels = _channelManager.GetChannels(db, viewId, null, true, false, false, false, true, true, false, true);
            return channels.FilterChannelsByReadRights().Traverse(c => c.Childs)
                .Where(c => c.IsMandatoryForCurrentUser.Value || c.IsSuggestedForCurrentUser.Value || c.IsPersonalSelectedForCurrentUser.Value)
                .Select(c => c.Id).ToList();
        }
    }
}
