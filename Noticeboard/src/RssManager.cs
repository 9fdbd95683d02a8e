/*
 * Turns an RSS channel's feed into item DTOs. The source is read twice: first as raw XML to pick
 * one picture URL per item guid, then through SyndicationFeed to build the items, whose metadata
 * joins the picture back by id. A failure in the first pass is only logged, so items still come
 * back without pictures. A failure in the second pass goes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Noticeboard.BLL.Objects;
using Briretro.BLL.Managers;
using System.ServiceModel.Syndication;

namespace Noticeboard.BLL.Managers
{
    public class RssManager : ExternalChannelManager
    {
        /// <summary>
        /// Group 1 captures the src of the first img tag whose URL has an image extension, allowing
        /// a trailing query string and either quote style.
        /// </summary>
        private const string PictureFinderRegex_ImgTag = @"<img.+?src=[""'](.+?\.(?:png|jpg|jpeg|gif|png|svg)[^""']*).*?>";
        /// <summary>
        /// Used for plain text: group 1 captures an http or https URL with an image extension plus
        /// anything up to a quote or "&lt;".
        /// </summary>
        private const string PictureFinderRegex_Url = @"(https?:\/\/(?:[^""']*)\.(?:png|jpg|jpeg|gif|png|svg)(?:[^""'<]*))";

        public RssManager(IPrincipalManager principalManager, ILogger logger, ItemManager itemManager, ChannelManager channelManager, ContentTypeManager contentTypeManager)
            : base(principalManager, logger, itemManager, channelManager, contentTypeManager)
        {
        }

        public override List<ItemDto> GetExternalData(ExternalChannelDto rssChannel, object metadata, DateTime fromDate)
        {
            Dictionary<string, string> rssFeedPictures = new Dictionary<string, string>();
            try
            {
                using (var reader = XmlReader.Create(rssChannel.Source))
                {
                    var feedXml = XDocument.Load(reader);
                    // Only items directly under rss/channel are read, so a feed in another format
                    // yields no pictures here.
                    var channelItems = feedXml.XPathSelectElements("rss/channel/item");
                    foreach (var item in channelItems)
                    {
                        var id = item.Element("guid")?.Value;

                        // Items without a guid are skipped because the guid is the only key that
                        // links this pass to the second one.
                        if (!string.IsNullOrEmpty(id))
                        {
                            string imageSrc = null;

                            var elements = item.Elements();
                            // Names are compared by lower-cased local name, so prefixed extension
                            // elements such as a media thumbnail or content encoded are found.
                            var thumbnail = elements.FirstOrDefault(x => x.Name.LocalName.ToLower() == "thumbnail");
                            if (thumbnail != null)
                            {
                                var type = thumbnail.Attribute("type")?.Value;
                                // A missing type counts as an image. Otherwise the type must
                                // contain "image", so an audio/mpeg thumbnail is ignored.
                                if (string.IsNullOrEmpty(type) || (!string.IsNullOrEmpty(type) && type.ToLower().Contains("image")))
                                {
                                    imageSrc = thumbnail.Attribute("url")?.Value;
                                }
                            }

                            // Sources are tried in order (thumbnail, enclosure, encoded content,
                            // description), each only if the earlier ones gave nothing.
                            if (string.IsNullOrEmpty(imageSrc))
                            {
                                var enclosure = elements.FirstOrDefault(x => x.Name.LocalName.ToLower() == "enclosure");
                                if (enclosure != null)
                                {
                                    var type = enclosure.Attribute("type")?.Value;
                                    if (string.IsNullOrEmpty(type) || (!string.IsNullOrEmpty(type) && type.ToLower().Contains("image")))
                                    {
                                        imageSrc = enclosure.Attribute("url")?.Value;
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(imageSrc))
                            {
                                var encoded = elements.FirstOrDefault(x => x.Name.LocalName.ToLower() == "encoded");
                                if (encoded != null)
                                {
                                    var group = Regex.Match(encoded.Value, PictureFinderRegex_ImgTag, RegexOptions.IgnoreCase).Groups;
                                    // On a failed match group 1 is empty, so imageSrc stays empty
                                    // and the next source is tried.
                                    if (group.Count == 2)
                                    {
                                        imageSrc = group[1].Value;
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(imageSrc))
                            {
                                var description = elements.FirstOrDefault(x => x.Name.LocalName.ToLower() == "description");
                                if (description != null)
                                {
                                    string text = description.Value;
                                    var group = Regex.Match(text, PictureFinderRegex_ImgTag, RegexOptions.IgnoreCase).Groups;
                                    if (group.Count == 2)
                                    {
                                        imageSrc = group[1].Value;
                                    }

                                    if (string.IsNullOrEmpty(imageSrc))
                                    {
                                        // Fallback when the description has no img tag but
                                        // contains a bare image URL.
                                        group = Regex.Match(text, PictureFinderRegex_Url, RegexOptions.IgnoreCase).Groups;
                                        if (group.Count == 2)
                                        {
                                            imageSrc = group[1].Value;
                                        }
                                    }
                                }
                            }

                            // A repeated guid keeps its first picture, and the check keeps Add
                            // from throwing.
                            if (!string.IsNullOrEmpty(imageSrc) && !rssFeedPictures.ContainsKey(id))
                            {
                                rssFeedPictures.Add(id, imageSrc);
                            }
                        }

                    }


                }
            }
            catch (Exception ex)
            {
                // Covers an unreachable source and invalid XML alike, because pictures are
                // optional.
                _logger.Warn("Could not read images from feed: " + rssChannel.Source, ex);
            }

            SyndicationFeed feed = null;
            // First throws if no content type is named "RSS".
            ContentTypeDto rssContentType = _contentTypeManager.GetContentTypes().First(c => c.Name == "RSS");
            // This setting is process-wide and applies to connections opened from here on, after
            // the picture pass.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            using (var reader = XmlReader.Create(rssChannel.Source))
            {
                feed = SyndicationFeed.Load(reader);
            }

            DateTime now = DateTime.Now;

            // A default fromDate means no lower bound. Otherwise only strictly later dates pass,
            // and the offset's clock time is compared without zone conversion.
            return feed.Items.Where(i => fromDate == default(DateTime) || i.PublishDate.DateTime > fromDate).Select(i =>
            {

                // A future publish date is clamped to now, so an item dated tomorrow starts
                // immediately. Every item's author is the default principal, while the feed's
                // author goes into the metadata.
                ItemDto item = new ItemDto
                {
                    Channels = new List<ChannelDto>
                    {
                        new ChannelDto{ Id = rssChannel.Id}
                    },
                    ContentType = rssContentType,
                    Heading = i.Title != null ? i.Title.Text : "",
                    Content = i.Summary != null ? i.Summary.Text : "",
                    StartDate = i.PublishDate.DateTime > now ? now : i.PublishDate.DateTime,
                    Author = _principalManager.GetPrincipalById(_principalManager.DefaultPrincipalId),
                    ExternalID = i.Id
                };

                // The item's Id is the guid from the first pass, which is how its picture is
                // joined.
                var itemMetadata = new Dictionary<string, dynamic>
                {
                    {"ImageUrl",feed.ImageUrl !=null? feed.ImageUrl.AbsoluteUri:null},
                    {"AuthorEmail", i.Authors.Count > 0 ? i.Authors[0].Email : null},
                    {"AuthorName",i.Authors.Count > 0 ? i.Authors[0].Name ?? feed.Title.Text:feed.Title.Text},
                    {"ItemUrl", i.Links.Count > 0 ? i.Links[0].Uri.AbsoluteUri : null},
                    {"picture", i.Id != null && rssFeedPictures.ContainsKey(i.Id) ? rssFeedPictures[i.Id]:null}
                };


                // The metadata stores the feed-level image, which is shared by all items, and the
                // item's own picture. Its author name falls back to the feed title when the item
                // has no author or its first author has no name.
                item.Metadata = SerializeMetadata(itemMetadata);

                return item;
            }).ToList();
        }
    }
}
