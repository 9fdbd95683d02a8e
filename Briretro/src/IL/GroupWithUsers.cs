/*
 * Group id and name, together with the details of all its users.
 */
using System;
using System.Collections.Generic;

namespace Briretro.IL
{
    public class GroupWithUsers
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<UserDetails> AllUserLogins { get; set; }
    }
}
