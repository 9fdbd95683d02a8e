/*
 * Queries items in a view's channels. SocialManager shares ToDto and InChannels, so both build the
 * same SQL filter and projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Noticeboard.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class ItemManager
    {
        /// <summary>
        /// An expression, so EF translates it into a column projection. Channels, ContentType and
        /// Author stay null.
        /// </summary>
        internal static readonly Expression<Func<Item, ItemDto>> ToDto = i => new ItemDto
        {
            Id = i.Id, Heading = i.Heading, Content = i.Content, StartDate = i.StartDate, ExternalID = i.ExternalID, Metadata = i.Metadata
        };

        internal static IQueryable<Item> InChannels(MeldeviaContainer db, Guid viewId, List<int> channelIds)
        {
            // Keeps items linked to at least one listed channel of the view; an empty list yields
            // no items.
            return db.Items.Where(i => i.Channels.Any(c => c.ViewId == viewId && channelIds.Contains(c.Id)));
        }

        public List<ItemDto> GetUnreadItems(Guid viewId, int principalId, List<int> channelIds)
        {
            // Local time is taken once, so every item is compared against the same instant.
            var now = DateTime.Now;
            using (var db = new MeldeviaContainer())
            {
                return InChannels(db, viewId, channelIds).Where(i => i.StartDate <= now && !i.Reads.Any(r => r.PrincipalID == principalId))
                    .OrderByDescending(i => i.StartDate).Select(ToDto).ToList();
            }
        }
    }
}
