/*
 * Channel node for the client, carrying read rights and per-user flags.
 */
using System.Collections.Generic;

namespace Noticeboard.BLL.Objects
{
    public class ChannelDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public bool CanRead { get; set; }
        /// <summary>
        /// Null means the flag was not requested, not that it is false.
        /// </summary>
        public bool? IsMandatoryForCurrentUser { get; set; }
        public bool? IsSuggestedForCurrentUser { get; set; }
        public bool? IsPersonalSelectedForCurrentUser { get; set; }
        public List<ChannelDto> Childs { get; set; } = new List<ChannelDto>();
    }
}
