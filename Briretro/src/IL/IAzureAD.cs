/*
 * Declares the contract for directory work on users and groups: creating, updating and deleting
 * users, creating, fetching and searching groups, listing group members and a user's groups, and
 * reading tenant details.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;

namespace Briretro.IL
{
    public interface IAzureAD
    {
        Group CreateGroup(string groupName, string displayName);
        /// <summary>
        /// Takes the same five parameters, in the same order, as UpdateUser.
        /// </summary>
        void CreateUser(string displayName, string email, string department, string password,
            string userPrincipalName);
        void DeleteUser(string userPrincipalName);
        IEnumerable<UserDetails> GetAllUsers();
        Group GetGroup(string groupName);
        IEnumerable<Group> GetGroups();
        /// <summary>
        /// A caller that omits the second argument passes false.
        /// </summary>
        IEnumerable<GroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds, bool resolveMembersInSubGroups = false);
        TenantDetails GetTenantDetails();
        UserDetails GetUser(string memberEmail);
        List<UserDetails> GetUsers(IEnumerable<string> loginNames);
        /// <summary>
        /// Takes an email, like GetUsersGroupIDs, but returns group display names instead of group
        /// IDs.
        /// </summary>
        List<string> GetUsersGroupDisplayName(string email);
        IEnumerable<Guid> GetUsersGroupIDs(string email);
        IEnumerable<Group> SearchForGroups(string searchTerm);
        IEnumerable<UserDetails> SearchForUsers(string searchTerm);
        void UpdateUser(string displayName, string email, string department, string password,
            string userPrincipalName);
    }
}
