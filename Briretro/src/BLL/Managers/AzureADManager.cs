/*
 * Wraps an Azure AD client in manager operations, turning raw directory records (UserDetails,
 * Group, GroupWithUsers) into AzureUser and AzureGroup objects. The AutoMapper maps it uses are
 * registered once, in the static constructor. The instance constructor chooses client credentials
 * by feature toggle and builds one client that every method then calls. Group-id lookups go
 * through the cache manager under the parts "UserGroupIDs" and the email, so UserIsInRole and
 * UserRoles read the same entry. Single-user lookups and the nested check turn any exception into
 * null or false, while create, update, delete and search let errors reach the caller.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Extensions;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.IL;
using IL = Briretro.IL;

namespace Briretro.BLL.Managers
{
    public class AzureADManager : IADManager
    {
        /// <summary>
        /// Built in the constructor and used by every directory call in this class.
        /// </summary>
        internal readonly IAzureAD azureAD;
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;

        static AzureADManager()
        {
            // Email falls back in order: mail if it is non-empty, else the first otherMails entry,
            // else userPrincipalName. For example, an empty mail with otherMails ["g@x"] gives
            // "g@x".
            Mapper.CreateMap<UserDetails, AzureUser>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.GetId))
                .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => src.accountEnabled))
                .ForMember(dest => dest.Email, opt => opt.MapFrom(
                    src => !string.IsNullOrEmpty(src.mail) ? src.mail : src.otherMails.Any() ? src.otherMails[0] : src.userPrincipalName)) //otherMails contains the external identity email, with the guest user name, which isn't the login name
                .ForMember(dest => dest.Department, opt => opt.MapFrom(src => src.department))
                .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => src.userPrincipalName));

            // objectId is used when it is present, otherwise id; text that is not a GUID makes
            // Guid.Parse throw and the mapping fail.
            Mapper.CreateMap<Group, AzureGroup>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => (src.objectId != null) ? Guid.Parse(src.objectId) : Guid.Parse(src.id)));

            // Users comes from AllUserLogins, and IsUserInNested searches that list by
            // PrincipalName.
            Mapper.CreateMap<GroupWithUsers, AzureGroup>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.Users, opt => opt.MapFrom(src => src.AllUserLogins));

            // Lets a whole Group sequence be mapped in one call.
            Mapper.CreateMap<IEnumerable<Group>, IEnumerable<AzureGroup>>();
        }
        public AzureADManager(IAppSettingsManager appSettingsManager, ICacheManager cacheManager, ILogger logger, IFeatureToggleManager featureToggleManager)
        {
            var tenantName = appSettingsManager.GetAppSetting("AzureTenantname");
            var clientId = string.Empty;
            var key = string.Empty;
            // Only the client id and key depend on the toggle; the tenant name is the same in both
            // branches.
            if (featureToggleManager.IsActive("featureToggle:MultiTenantAD"))
            {
                clientId = appSettingsManager.GetAppSetting("MTAzureADClientID");
                key = appSettingsManager.GetAppSetting("MTAzureADKey");
            }
            else
            {
                clientId = appSettingsManager.GetAppSetting("AzureADClientID");
                key = appSettingsManager.GetAppSetting("AzureADKey");
            }
            azureAD = new IL.AzureAD(tenantName, clientId, key);
            _cacheManager = cacheManager;
            _logger = logger;
        }
        /// <summary>
        /// Returns null both for a user that cannot be found and for any other failure.
        /// </summary>
        public AzureUser GetUser(string email)
        {
            try
            {
                var userDetails = azureAD.GetUser(email);
                return Mapper.Map<AzureUser>(userDetails);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public AzureUser GetUser(Guid id)
        {
            try
            {
                // The GUID is sent in its default hyphenated text form.
                var userDetails = azureAD.GetUser(id.ToString());
                return Mapper.Map<AzureUser>(userDetails);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fields are passed as they are, and any directory error reaches the caller.
        /// </summary>
        public void UpdateUser(AzureUser user)
        {
            azureAD.UpdateUser(user.DisplayName, user.Email, user.Department, user.Password, user.PrincipalName);
        }

        public void CreateUser(AzureUser user)
        {
            azureAD.CreateUser(user.DisplayName, user.Email, user.Department, user.Password, user.PrincipalName);
        }
        public void DeleteUser(string principalName)
        {
            azureAD.DeleteUser(principalName);
        }
        public void DeleteUser(AzureUser user)
        {
            this.DeleteUser(user.PrincipalName);
        }

        public IEnumerable<AzureUser> SearchUsers(string searchTerm)
        {
            // ToList runs the mapping now, so mapping errors surface inside this call.
            return azureAD.SearchForUsers(searchTerm).Select(u => Mapper.Map<AzureUser>(u)).ToList();
        }

        public IEnumerable<AzureGroup> GetGroups()
        {
            // The client is called now, but the Select is lazy: mapping happens on each
            // enumeration, and its errors surface there.
            return azureAD.GetGroups().Select(g => Mapper.Map<AzureGroup>(g));
        }

        /// <summary>
        /// Returns directory records without mapping them.
        /// </summary>
        public IEnumerable<UserDetails> GetAllUsers()
        {
            return azureAD.GetAllUsers();
        }

        public IEnumerable<AzureGroup> SearchGroups(string searchTerm)
        {
            return azureAD.SearchForGroups(searchTerm).Select(g => Mapper.Map<AzureGroup>(g)).ToList();
        }


        public bool UserIsInRole(string userEmail, IEnumerable<Guid> groupIds)
        {
            Func<IEnumerable<Guid>> userGroupsFunc = () => azureAD.GetUsersGroupIDs(userEmail);
            // A cache hit skips the directory call. A change in the user's groups only shows up
            // after this entry expires or is removed.
            var userGroupIds = _cacheManager.ExecuteCached(userGroupsFunc, CacheDuration.Long, CacheDuration.Medium, "UserGroupIDs", userEmail);

            // True when at least one allowed id is among the user's groups; an empty groupIds
            // gives false.
            return groupIds.Any(allowedGroupId => userGroupIds.Contains(allowedGroupId));
        }

        public bool UserIsInRole(string userEmail, Guid groupId)
        {
            return UserIsInRole(userEmail, new Guid[] { groupId });
        }

        public IEnumerable<Guid> UserRoles(string userEmail)
        {
            Func<IEnumerable<Guid>> userGroupsFunc = () => azureAD.GetUsersGroupIDs(userEmail);
            // Same cache key parts as UserIsInRole, so the two methods share one cached list.
            return _cacheManager.ExecuteCached(userGroupsFunc, CacheDuration.Long, CacheDuration.Medium, "UserGroupIDs", userEmail);
        }
        public IEnumerable<string> GetUsersGroupDisplayName(string userEmail)
        {
            return azureAD.GetUsersGroupDisplayName(userEmail);
        }

        public AzureGroup CreateGroup(string groupName, string displayName)
        {
            // Always throws; this manager never creates groups.
            throw new NotSupportedException();
        }

        public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            // The mapping is deferred, so its errors surface when the caller enumerates the
            // result.
            return azureAD.GetGroupUsers(groupIds, true).Select(Mapper.Map<AzureGroup>);
        }

        public bool IsUserInNested(IEnumerable<Guid> groupIds, string loginName)
        {
            try
            {
                // Enumeration happens inside the try, so fetch and mapping errors are caught here.
                // The login match is an exact, case-sensitive comparison that stops at the first
                // hit.
                return GetGroupUsers(groupIds).Any(g => g.Users.Exists(u => u.PrincipalName == loginName));
            }
            catch (Exception error)
            {
                _logger.Error("Nested group lookup: " + error.Message, error.StackTrace, nameof(AzureADManager));
                return false;
            }

        }


        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            return azureAD.GetUsers(loginNames);
        }

        /// <summary>
        /// The probe search's result is ignored; success only means the call did not throw. On
        /// success, message stays empty.
        /// </summary>
        public bool VerifyConnection(out string message)
        {
            message = "";
            try
            {
                azureAD.SearchForUsers("verifyConnection");
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

    }
}
