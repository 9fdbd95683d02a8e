/*
 * Contract for directory lookups: users by email, id or search term; groups and their members;
 * role checks by group id; and a connection check that reports a message through its out
 * parameter.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.IL;

namespace Briretro.BLL.Managers
{
    public interface IADManager
    {
        AzureUser GetUser(string email);
        AzureUser GetUser(Guid id);
        IEnumerable<AzureUser> SearchUsers(string searchTerm);
        IEnumerable<AzureGroup> GetGroups();
        IEnumerable<UserDetails> GetAllUsers();
        IEnumerable<AzureGroup> SearchGroups(string searchTerm);
        /// <summary>
        /// Takes the user's email and the group ids that stand for the roles to check.
        /// </summary>
        bool UserIsInRole(string userEmail, IEnumerable<Guid> groupIds);
        bool UserIsInRole(string userEmail, Guid groupId);
        IEnumerable<Guid> UserRoles(string userEmail);
        IEnumerable<string> GetUsersGroupDisplayName(string userEmail);
        IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds);
        bool IsUserInNested(IEnumerable<Guid> groupIds, string loginName);
        IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames);
        bool VerifyConnection(out string message);
    }
}
