/*
 * Item data for the client, with optional channels, content type and author, plus an external id
 * and JSON metadata.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Noticeboard.BLL.Objects
{
    public class ItemDto
    {
        public int Id { get; set; }
        public string Heading { get; set; }
        public string Content { get; set; }
        public DateTime StartDate { get; set; }
        public List<ChannelDto> Channels { get; set; }
        public ContentTypeDto ContentType { get; set; }
        public PrincipalDto Author { get; set; }
        public string ExternalID { get; set; }
        /// <summary>
        /// JSON text; Program parses it to read the picture.
        /// </summary>
        public string Metadata { get; set; }
    }
}
