/*
 * Manages users and groups in one directory tenant through the Azure AD Graph REST API: it
 * creates, reads, searches, updates and deletes them. Every public method goes through Send, which
 * builds the tenant-scoped URL, adds an optional OData filter, attaches a bearer token from Token,
 * serializes any body as JSON and returns the response text through Read. Token fetches one access
 * token with the client-credentials grant and caches it on the instance. Every HTTP call blocks on
 * its async result, and a non-success status throws from Read. GetList unwraps collection
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Briretro.IL
{
    /// <summary>
    /// Client of the Azure AD Graph REST API (version 1.6) with the client credentials of a directory application.
    /// </summary>
    public class AzureAD : IAzureAD
    {
        public static string GraphUrl = "https://graph.windows.net/";
        public static string LoginUrl = "https://login.microsoftonline.com/";
        /// <summary>
        /// Static, so one HttpClient is shared by every AzureAD instance.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _tenantName;
        private readonly string _clientId;
        private readonly string _key;
        /// <summary>
        /// Null until the first Token call, then reused for every later request made by this
        /// instance.
        /// </summary>
        private string _token;

        public AzureAD(string tenantName, string clientId, string key)
        {
            _tenantName = tenantName;
            _clientId = clientId;
            _key = key;
        }

        private string Token()
        {
            if (_token == null)
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" }, { "client_id", _clientId }, { "client_secret", _key }, { "resource", GraphUrl }
                });
                // The token endpoint is scoped to the tenant, for example LoginUrl + "t1" +
                // "/oauth2/token".
                var response = Http.PostAsync(LoginUrl + _tenantName + "/oauth2/token", form).GetAwaiter().GetResult();
                // Read throws before parsing when the status is not a success, so _token stays
                // null and the next call posts again.
                _token = (string)JObject.Parse(Read(response))["access_token"];
            }
            return _token;
        }

        private static string Read(HttpResponseMessage response)
        {
            // A non-2xx status throws HttpRequestException carrying the status code, which
            // GetUsers checks to skip missing users.
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        private string Send(HttpMethod method, string path, object body = null, string filter = null)
        {
            var url = $"{GraphUrl}{_tenantName}/{path}?api-version=1.6";
            if (filter != null)
            {
                // The whole filter expression is escaped as one query value, so a space becomes
                // %20.
                url += "&$filter=" + Uri.EscapeDataString(filter);
            }
            var request = new HttpRequestMessage(method, url);
            // Token() is evaluated on each request, but only the first call actually contacts the
            // login endpoint.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            if (body != null)
            {
                // GET and DELETE calls pass no body, so those requests carry no content.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return Read(Http.SendAsync(request).GetAwaiter().GetResult());
        }

        private List<T> GetList<T>(string path, string filter = null)
        {
            // Collection responses hold their items in a "value" array, which is converted
            // directly to List<T>.
            return JObject.Parse(Send(HttpMethod.Get, path, null, filter))["value"].ToObject<List<T>>();
        }

        private static string Quote(string value)
        {
            // Builds an OData string literal by doubling embedded quotes, so O'Neil becomes
            // 'O''Neil'.
            return "'" + value.Replace("'", "''") + "'";
        }

        public Group CreateGroup(string groupName, string displayName)
        {
            // Creates a security group that is not mail-enabled, with groupName as the mail
            // nickname and displayName as the visible name.
            var group = new { displayName, mailNickname = groupName, mailEnabled = false, securityEnabled = true };
            return JsonConvert.DeserializeObject<Group>(Send(HttpMethod.Post, "groups", group));
        }

        public void CreateUser(string displayName, string email, string department, string password, string userPrincipalName)
        {
            Send(HttpMethod.Post, "users", new
            {
                accountEnabled = true,
                displayName,
                mailNickname = userPrincipalName.Split('@')[0],
                userPrincipalName,
                otherMails = new[] { email },
                department,
                passwordProfile = new { password, forceChangePasswordNextLogin = false }
            });
        }

        public void DeleteUser(string userPrincipalName)
        {
            // The user principal name is escaped to form a single path segment, so '@' becomes
            // %40.
            Send(HttpMethod.Delete, "users/" + Uri.EscapeDataString(userPrincipalName));
        }

        public IEnumerable<UserDetails> GetAllUsers()
        {
            return GetList<UserDetails>("users");
        }

        public Group GetGroup(string groupName)
        {
            // Exact match on displayName; when several groups share the name the first is
            // returned, and null when none match.
            return GetList<Group>("groups", "displayName eq " + Quote(groupName)).FirstOrDefault();
        }

        public IEnumerable<Group> GetGroups()
        {
            return GetList<Group>("groups");
        }

        public IEnumerable<GroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds, bool resolveMembersInSubGroups = false)
        {
            // Issues one GET per group for its name plus the member queries, and ToList runs all
            // of them before returning.
            return groupIds.Select(id => new GroupWithUsers
            {
                Id = id,
                Name = JsonConvert.DeserializeObject<Group>(Send(HttpMethod.Get, "groups/" + id)).displayName,
                AllUserLogins = GetMembers(id.ToString(), resolveMembersInSubGroups)
            }).ToList();
        }

        private List<UserDetails> GetMembers(string groupId, bool resolveMembersInSubGroups)
        {
            var users = new List<UserDetails>();
            // Each member is classified by objectType; members that are neither users nor groups
            // are ignored.
            foreach (var member in GetList<JObject>("groups/" + groupId + "/members"))
            {
                if ((string)member["objectType"] == "User")
                {
                    users.Add(member.ToObject<UserDetails>());
                }
                else if ((string)member["objectType"] == "Group" && resolveMembersInSubGroups)
                {
                    // With the flag set, nested groups are flattened recursively, so a user found
                    // in two subgroups is added twice.
                    users.AddRange(GetMembers((string)member["objectId"], true));
                }
            }
            return users;
        }

        public TenantDetails GetTenantDetails()
        {
            // Returns null when the "value" array is empty.
            return GetList<TenantDetails>("tenantDetails").FirstOrDefault();
        }

        public UserDetails GetUser(string memberEmail)
        {
            return JsonConvert.DeserializeObject<UserDetails>(Send(HttpMethod.Get, "users/" + Uri.EscapeDataString(memberEmail)));
        }

        public List<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            var users = new List<UserDetails>();
            foreach (var loginName in loginNames)
            {
                // A login name the API reports as not found is skipped; every other failure
                // propagates to the caller.
                try
                {
                    users.Add(GetUser(loginName));
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                }
            }
            return users;
        }

        public List<string> GetUsersGroupDisplayName(string email)
        {
            // Each memberOf entry is read as a Group, and only its displayName is kept.
            return GetList<Group>("users/" + Uri.EscapeDataString(email) + "/memberOf").Select(g => g.displayName).ToList();
        }

        public IEnumerable<Guid> GetUsersGroupIDs(string email)
        {
            // Setting securityEnabledOnly to false asks for all group types, not only security
            // groups; the response lists the IDs in "value".
            var answer = Send(HttpMethod.Post, "users/" + Uri.EscapeDataString(email) + "/getMemberGroups", new { securityEnabledOnly = false });
            return JObject.Parse(answer)["value"].ToObject<List<Guid>>();
        }

        public IEnumerable<Group> SearchForGroups(string searchTerm)
        {
            return GetList<Group>("groups", "startswith(displayName," + Quote(searchTerm) + ")");
        }

        public IEnumerable<UserDetails> SearchForUsers(string searchTerm)
        {
            var term = Quote(searchTerm);
            // The same quoted term is matched as a prefix of the display name, the principal name
            // or the mail address.
            return GetList<UserDetails>("users", $"startswith(displayName,{term}) or startswith(userPrincipalName,{term}) or startswith(mail,{term})");
        }

        public void UpdateUser(string displayName, string email, string department, string password, string userPrincipalName)
        {
            // A dictionary is used so that passwordProfile can be added only when needed.
            var user = new Dictionary<string, object> { { "displayName", displayName }, { "otherMails", new[] { email } }, { "department", department } };
            // A null or empty password leaves passwordProfile out of the PATCH body, so the
            // password is not sent.
            if (!string.IsNullOrEmpty(password))
            {
                user["passwordProfile"] = new { password, forceChangePasswordNextLogin = false };
            }
            Send(HttpMethod.Patch, "users/" + Uri.EscapeDataString(userPrincipalName), user);
        }
    }
}
