/*
 * Directory user record: id, enabled flag, email, department, principal name, display name and
 * password.
 */
using System;

namespace Briretro.BLL.Objects
{
    public class AzureUser
    {
        public Guid Id { get; set; }
        public bool Enabled { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string PrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
    }
}
