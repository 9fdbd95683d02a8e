/*
 * A channel with a Source that tells the importer where to read from.
 */
namespace Noticeboard.BLL.Objects
{
    public class ExternalChannelDto : ChannelDto
    {
        public string Source { get; set; }
    }
}
