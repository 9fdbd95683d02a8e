/*
 * Builds notification lists of items in a view's channels, newest first: items that mention the
 * principal and are unread, and items with unseen comments from others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Noticeboard.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class SocialManager
    {
        public List<ItemDto> GetMentionsOverview(Guid viewId, int principalId, List<int> channelIds)
        {
            using (var db = new MeldeviaContainer())
            {
                return ItemManager.InChannels(db, viewId, channelIds).Where(i => i.Mentions.Any(m => m.PrincipalID == principalId && !m.IsRead))
                    .OrderByDescending(i => i.StartDate).Select(ItemManager.ToDto).ToList();
            }
        }

        public List<ItemDto> GetCommentOverview(Guid viewId, int principalId, List<int> channelIds)
        {
            using (var db = new MeldeviaContainer())
            {
                // A comment counts when someone else wrote it and the principal has no read at or
                // after its creation. With a comment at 10:00, a read at 09:00 keeps the item and
                // a read at 10:30 removes it.
                return ItemManager.InChannels(db, viewId, channelIds)
                    .Where(i => i.Comments.Any(c => c.PrincipalID != principalId && !i.Reads.Any(r => r.PrincipalID == principalId && r.ReadDate >= c.Created)))
                    .OrderByDescending(i => i.StartDate).Select(ItemManager.ToDto).ToList();
            }
        }
    }
}
