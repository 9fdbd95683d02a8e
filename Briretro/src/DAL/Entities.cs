/*
 * EF Core entity classes for the noticeboard database: principals, channels arranged as a tree,
 * items posted to channels, and per-principal reads, comments and mentions of items.
 * MeldeviaContainer maps them. Collection navigations start as empty lists, so new entities can be
 * filled with collection initializers before saving.
 */
using System;
using System.Collections.Generic;

namespace Briretro.DAL.EF.DAL
{
    public class Principal
    {
        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
    }

    public class Channel
    {
        public int Id { get; set; }
        public Guid ViewId { get; set; }
        /// <summary>
        /// Null for a top-level channel; otherwise the parent's Id, matching the parent's Childs.
        /// </summary>
        public int? ParentId { get; set; }
        public string Title { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsSuggested { get; set; }
        public List<Channel> Childs { get; set; } = new List<Channel>();
        /// <summary>
        /// An empty Readers list means everyone may read; ChannelManager grants read rights by that
        /// rule.
        /// </summary>
        public List<Principal> Readers { get; set; } = new List<Principal>();
        public List<Principal> Followers { get; set; } = new List<Principal>();
        public List<Item> Items { get; set; } = new List<Item>();
    }

    public class Item
    {
        public int Id { get; set; }
        public string Heading { get; set; }
        public string Content { get; set; }
        public DateTime StartDate { get; set; }
        public string ExternalID { get; set; }
        /// <summary>
        /// JSON text, as produced by ExternalChannelManager.SerializeMetadata.
        /// </summary>
        public string Metadata { get; set; }
        public List<Channel> Channels { get; set; } = new List<Channel>();
        public List<ItemRead> Reads { get; set; } = new List<ItemRead>();
        public List<Comment> Comments { get; set; } = new List<Comment>();
        public List<Mention> Mentions { get; set; } = new List<Mention>();
    }

    public class ItemRead
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// A plain principal id with no navigation. SocialManager compares ReadDate with comment
        /// creation times.
        /// </summary>
        public int PrincipalID { get; set; }
        public DateTime ReadDate { get; set; }
    }

    public class Comment
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int PrincipalID { get; set; }
        public DateTime Created { get; set; }
        public string Text { get; set; }
    }

    public class Mention
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int PrincipalID { get; set; }
        /// <summary>
        /// SocialManager lists only mentions where this is false.
        /// </summary>
        public bool IsRead { get; set; }
    }

    public class ContentType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
