/*
 * Looks up users and groups by combining two sources: SharePoint's client people picker, reached
 * through a client context from the injected factory, and an AzureAD helper built once in the
 * constructor from tenant and client settings. Picker results arrive as JSON and are deserialized
 * into PickerEntity lists. They are converted to AzureUser or AzureGroup through AutoMapper maps
 * that the static constructor registers before any instance method runs. Group membership checks
 * go to the AzureAD helper. Per-user group ID lists are held in the cache manager under one shared
 * key, so UserIsInRole and UserRoles reuse the same cached result.
 */
using AutoMapper;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;
using Briretro.IL;
using Group = Briretro.IL.Group;

namespace Briretro.BLL.Managers
{
    public class SamlADManager : IADManager
    {
        internal readonly AzureAD azureAD;
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;
        private readonly IFeatureToggleManager _featureToggleManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private string clientId;
        private string key;
        private string tenantName;

        /// <summary>
        /// Runs once per AppDomain before the first instance exists, so every Mapper.Map call in
        /// this class can rely on these maps being registered.
        /// </summary>
        static SamlADManager()
        {
            // Email falls back from mail, if non-empty, to the first otherMails entry, then to
            // userPrincipalName; for example, an empty mail with otherMails ["a@x"] gives "a@x".
            // ReverseMap is what lets GetUsers map an AzureUser back to UserDetails.
            Mapper.CreateMap<UserDetails, AzureUser>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.GetId))
            .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => src.accountEnabled))
            .ForMember(dest => dest.Email, opt => opt.MapFrom(src => !string.IsNullOrEmpty(src.mail) ? src.mail : src.otherMails.Any() ? src.otherMails[0] : src.userPrincipalName))
            .ForMember(dest => dest.Department, opt => opt.MapFrom(src => src.department))
            .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => src.userPrincipalName))
            .ReverseMap();

            // Id is parsed from objectId when it is present, otherwise from id; Guid.Parse throws
            // if the chosen string is not a GUID.
            Mapper.CreateMap<Group, AzureGroup>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.objectId != null ? Guid.Parse(src.objectId) : Guid.Parse(src.id)));

            // EntityData["ObjectId"] must hold a GUID string or mapping throws. PrincipalName is
            // the last '|' segment of Key, so a key "a|b|c" gives "c". Enabled is set to true for
            // every picker entity.
            Mapper.CreateMap<PickerEntity, AzureUser>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => Guid.Parse(src.EntityData["ObjectId"].ToString())))
                .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => true))
                .ForMember(dest => dest.Email, opt => opt.MapFrom(src => !string.IsNullOrEmpty(src.Description) ? (object)src.Description : src.EntityData["OtherMails"] ?? src.Key.Split('|').Last()))
                .ForMember(dest => dest.Department, opt => opt.MapFrom(src => src.EntityData["Department"]))
                .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => src.Key.Split('|').Last()))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.DisplayText));

            Mapper.CreateMap<PickerEntity, AzureGroup>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => Guid.Parse(src.EntityData["ObjectId"].ToString())))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.DisplayText));

            // AllUserLogins becomes the Users list that IsUserInNested searches by PrincipalName.
            Mapper.CreateMap<GroupWithUsers, AzureGroup>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.Users, opt => opt.MapFrom(src => src.AllUserLogins));

            Mapper.CreateMap<IEnumerable<Group>, IEnumerable<AzureGroup>>();
        }

        /// <summary>
        /// Settings are read once, so the client ID and key chosen here stay fixed for this
        /// instance's lifetime even if the toggle changes later.
        /// </summary>
        public SamlADManager(IAppSettingsManager appSettingsManager,
            ICacheManager cacheManager, ILogger logger, IFeatureToggleManager featureToggleManager,
            ISharepointContextFactory sharepointContextFactory)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _featureToggleManager = featureToggleManager;
            tenantName = appSettingsManager.GetAppSetting("AzureTenantname");
            // If feature toggle is active, good chance someone has just logged in with guest user. Need to use correct
            // AD for that user.
            if (_featureToggleManager.IsActive("featureToggle:MultiTenantAD"))
            {
                clientId = appSettingsManager.GetAppSetting("MTAzureADClientID");
                key = appSettingsManager.GetAppSetting("MTAzureADKey");
            }
            else
            {
                clientId = appSettingsManager.GetAppSetting("AzureADClientID");
                key = appSettingsManager.GetAppSetting("AzureADKey");
            }

            // This helper serves group listing, full user listing, group ID lookups and group
            // membership; the people-picker searches do not use it.
            azureAD = new AzureAD(tenantName, clientId, key);
            _cacheManager = cacheManager;
            _logger = logger;
        }

        public IEnumerable<AzureUser> SearchUsers(string searchTerm)
        {
            return SearchSharepointEntities(searchTerm, PrincipalType.User).Select(u => Mapper.Map<AzureUser>(u)).ToList();
        }

        /// <summary>
        /// The picker query is a fuzzy search, so results are narrowed to case-insensitive exact
        /// matches on Email or PrincipalName. A search for "ann@x" may also return "anna@x", which
        /// is dropped. The first match is returned, or null when none match.
        /// </summary>
        public AzureUser GetUser(string email)
        {
            var users = SearchSharepointEntities(email, PrincipalType.User).Select(u => Mapper.Map<AzureUser>(u))
                .Where(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) || string.Equals(u.PrincipalName, email, StringComparison.OrdinalIgnoreCase)).ToList();
            if (users.Count > 0)
            {
                return users[0];
            }

            return null;
        }

        public AzureUser GetUser(Guid id)
        {
            return null;
        }

        /// <summary>
        /// ClientPeoplePickerSearchUser only queues the request and ExecuteQuery sends it;
        /// clientResult.Value is not filled until then, so the order must stay. Results are capped
        /// at 30, and email addresses are not accepted as entities.
        /// </summary>
        private List<PickerEntity> SearchSharepointEntities(string searchTerm, PrincipalType principalType)
        {
            ClientContext tenantContext = _sharepointContextFactory.GetClientContext();
            ClientPeoplePickerQueryParameters queryParams = new ClientPeoplePickerQueryParameters();
            queryParams.PrincipalType = principalType;
            queryParams.PrincipalSource = PrincipalSource.All;
            queryParams.QueryString = searchTerm;
            queryParams.AllowEmailAddresses = false;
            queryParams.AllowMultipleEntities = true;
            queryParams.AllUrlZones = false;
            queryParams.ForceClaims = false;
            queryParams.MaximumEntitySuggestions = 30;
            queryParams.Required = true;

            ClientResult<string> clientResult = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(tenantContext, queryParams);
            tenantContext.ExecuteQuery();
            return JsonConvert.DeserializeObject<List<PickerEntity>>(clientResult.Value);
        }

        /// <summary>
        /// Makes the same round trip as SearchSharepointEntities, but allows email addresses and
        /// leaves the other query flags at their defaults.
        /// </summary>
        private List<PickerEntity> ResolveSharepointEntity(string searchTerm, PrincipalType principalType)
        {
            ClientContext tenantContext = _sharepointContextFactory.GetClientContext();
            ClientPeoplePickerQueryParameters queryParams = new ClientPeoplePickerQueryParameters();
            queryParams.PrincipalType = principalType;
            queryParams.PrincipalSource = PrincipalSource.All;
            queryParams.QueryString = searchTerm;
            queryParams.AllowEmailAddresses = true;
            queryParams.MaximumEntitySuggestions = 30;
            queryParams.Required = true;

            ClientResult<string> clientResult = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(tenantContext, queryParams);
            tenantContext.ExecuteQuery();
            return JsonConvert.DeserializeObject<List<PickerEntity>>(clientResult.Value);
        }

        public IEnumerable<AzureGroup> GetGroups()
        {
            var graphGroups = azureAD.GetGroups();
            // Select is deferred, so mapping runs when the caller enumerates the result; the
            // search methods instead materialize with ToList.
            return graphGroups.Select(g => Mapper.Map<AzureGroup>(g));
        }

        public IEnumerable<UserDetails> GetAllUsers()
        {
            return azureAD.GetAllUsers();
        }

        public IEnumerable<AzureGroup> SearchGroups(string searchTerm)
        {
            return SearchSharepointEntities(searchTerm, PrincipalType.SecurityGroup).Select(g => Mapper.Map<AzureGroup>(g)).ToList();
        }

        /// <summary>
        /// The cache key "UserGroupIDs" plus the email is shared with UserRoles, so either method
        /// fills the cache for the other. Returns true if any requested ID is among the user's
        /// groups; an empty groupIds gives false.
        /// </summary>
        public bool UserIsInRole(string userEmail, IEnumerable<Guid> groupIds)
        {
            Func<IEnumerable<Guid>> query = () => azureAD.GetUsersGroupIDs(userEmail);
            var userGroupIds = _cacheManager.ExecuteCached(query, CacheDuration.Long, CacheDuration.Medium, "UserGroupIDs", userEmail);
            return groupIds.Any(allowedGroupId => userGroupIds.Contains(allowedGroupId));
        }

        public bool UserIsInRole(string userEmail, Guid groupId)
        {
            return UserIsInRole(userEmail, new[] { groupId });
        }

        public IEnumerable<Guid> UserRoles(string userEmail)
        {
            Func<IEnumerable<Guid>> query = () => azureAD.GetUsersGroupIDs(userEmail);
            return _cacheManager.ExecuteCached(query, CacheDuration.Long, CacheDuration.Medium, "UserGroupIDs", userEmail);
        }

        public IEnumerable<string> GetUsersGroupDisplayName(string userEmail)
        {
            return azureAD.GetUsersGroupDisplayName(userEmail);
        }

        public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            // Enumeration is deferred, so the lookup and mapping run only when the caller
            // iterates.
            return azureAD.GetGroupUsers(groupIds, true).Select(Mapper.Map<AzureGroup>);
        }

        /// <summary>
        /// The deferred GetGroupUsers result is enumerated inside the try, so both lookup and
        /// mapping errors are logged and turned into false. Callers cannot tell "not a member"
        /// apart from a failed lookup.
        /// </summary>
        public bool IsUserInNested(IEnumerable<Guid> groupIds, string loginName)
        {
            try
            {
                var groups = GetGroupUsers(groupIds);
                // Matching is exact and case-sensitive on PrincipalName; no group gives false.
                return groups.Any(g => g.Users.Exists(u => u.PrincipalName == loginName));
            }
            catch (Exception e)
            {
                _logger.Error($"Nested group lookup: {e.Message}", e.StackTrace, nameof(SamlADManager));
                return false;
            }
        }

        /// <summary>
        /// Each login name costs its own picker round trip. Names with no exact match are skipped,
        /// so the result can be shorter than the input; its order follows the input.
        /// </summary>
        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            var users = new List<UserDetails>();

            foreach (string loginName in loginNames)
            {
                AzureUser user = GetUser(loginName);
                if (user != null)
                {
                    users.Add(Mapper.Map<UserDetails>(user));
                }
            }

            return users;
        }

        /// <summary>
        /// A throwaway picker search across all principal types counts as success once the context
        /// executes, whatever it returns. Any exception yields false, with its message passed out
        /// through message.
        /// </summary>
        public bool VerifyConnection(out string message)
        {
            try
            {
                SearchSharepointEntities("verifyconnection", PrincipalType.All);
                message = "";

                return true;
            }
            catch (Exception e)
            {
                message = e.Message;

                return false;
            }
        }
    }
}
