/*
 * Base for importers that turn an external channel's source into item DTOs. It gives subclasses
 * the principal, item, channel and content type managers, a logger, and a helper that turns
 * metadata into a JSON string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Noticeboard.BLL.Objects;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.Managers
{
    public abstract class ExternalChannelManager
    {
        protected readonly IPrincipalManager _principalManager;
        protected readonly ILogger _logger;
        protected readonly ItemManager _itemManager;
        protected readonly ChannelManager _channelManager;
        protected readonly ContentTypeManager _contentTypeManager;

        protected ExternalChannelManager(IPrincipalManager principalManager, ILogger logger, ItemManager itemManager, ChannelManager channelManager, ContentTypeManager contentTypeManager)
        {
            _principalManager = principalManager;
            _logger = logger;
            _itemManager = itemManager;
            _channelManager = channelManager;
            _contentTypeManager = contentTypeManager;
        }

        /// <summary>
        /// Subclasses implement the import for one channel, given its metadata and a start date.
        /// </summary>
        public abstract List<ItemDto> GetExternalData(ExternalChannelDto channel, object metadata, DateTime fromDate);

        protected string SerializeMetadata(Dictionary<string, dynamic> metadata)
        {
            // Dynamic values serialize according to their runtime type.
            return JsonConvert.SerializeObject(metadata);
        }
    }
}
