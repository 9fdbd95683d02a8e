/*
 * Loads a view's channels one tree level at a time as DTOs for the current principal, optionally
 * descending into children. The public overload resolves the current principal. The private
 * overload queries the channels of the given parent, computes read and follow rights in SQL, and
 * builds DTOs in memory, recursing once per channel when children are wanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Noticeboard.BLL.Objects;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class ChannelManager
    {
        private readonly PrincipalManager _principalManager;

        public ChannelManager(PrincipalManager principalManager)
        {
            _principalManager = principalManager;
        }

        public List<ChannelDto> GetChannels(MeldeviaContainer db, Guid viewId, int? parentId, bool includeChilds, bool loadItems, bool loadItemCount, bool loadFollowerCount, bool loadMandatory, bool loadSuggested, bool loadUnreadCount, bool loadPersonalSelected)
        {
            // Requires a Principal row for the current login; otherwise GetCurrentPrincipal
            // returns null and reading PrincipalID throws.
            return GetChannels(db, viewId, parentId, includeChilds, loadMandatory, loadSuggested, loadPersonalSelected, _principalManager.GetCurrentPrincipal().PrincipalID);
        }

        private List<ChannelDto> GetChannels(MeldeviaContainer db, Guid viewId, int? parentId, bool includeChilds, bool loadMandatory, bool loadSuggested, bool loadPersonalSelected, int principalId)
        {
            // A null parentId selects top-level channels. CanRead is true when the channel lists
            // no readers or lists this principal. The inner ToList ends the SQL part, so the
            // recursive call runs in memory and issues one more query per channel.
            return db.Channels.Where(c => c.ViewId == viewId && c.ParentId == parentId)
                .Select(c => new
                {
                    c.Id, c.Title, c.IsMandatory, c.IsSuggested,
                    CanRead = !c.Readers.Any() || c.Readers.Any(r => r.PrincipalID == principalId),
                    IsFollower = c.Followers.Any(f => f.PrincipalID == principalId)
                }).ToList()
                .Select(c => new ChannelDto
                {
                    Id = c.Id,
                    Title = c.Title,
                    CanRead = c.CanRead,
                    IsMandatoryForCurrentUser = loadMandatory ? c.IsMandatory : (bool?)null,
                    IsSuggestedForCurrentUser = loadSuggested ? c.IsSuggested : (bool?)null,
                    IsPersonalSelectedForCurrentUser = loadPersonalSelected ? c.IsFollower : (bool?)null,
                    Childs = includeChilds ? GetChannels(db, viewId, c.Id, true, loadMandatory, loadSuggested, loadPersonalSelected, principalId) : new List<ChannelDto>()
                }).ToList();
        }
    }
}
