/*
 * Directory user data with lower-case property names, plus a parsed id.
 */
using System;
using System.Collections.Generic;

namespace Briretro.IL
{
    public class UserDetails
    {
        public string objectId { get; set; }
        public string id { get; set; }
        public string displayName { get; set; }
        public string mail { get; set; }
        public List<string> otherMails { get; set; } = new List<string>();
        public string department { get; set; }
        public string userPrincipalName { get; set; }
        public bool accountEnabled { get; set; }

        public Guid GetId
        {
            // Prefers objectId over id. If both are null this throws ArgumentNullException; a
            // malformed value throws FormatException.
            get { return Guid.Parse(objectId ?? id); }
        }
    }
}
