/*
 * Prunes a channel tree down to what the current user may read.
 */
using System.Collections.Generic;
using System.Linq;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    public static class ChannelExtensions
    {
        public static List<ChannelDto> FilterChannelsByReadRights(this IEnumerable<ChannelDto> channels)
        {
            var readable = channels.Where(c => c.CanRead).ToList();
            // Filters each kept DTO's children in place. An unreadable channel drops its whole
            // subtree, readable descendants included.
            readable.ForEach(c => c.Childs = c.Childs.FilterChannelsByReadRights());
            return readable;
        }
    }
}
