// Stand-in for the SharePoint client object model (not served): a ClientContext that queues the people
// picker query and sends it to the site's REST endpoint on ExecuteQuery.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext
    {
        internal readonly List<Action> Queries = new List<Action>();

        public string Url { get; protected set; }

        public void ExecuteQuery()
        {
            Queries.ForEach(query => query());
            Queries.Clear();
        }
    }

    public class ClientContext : ClientRuntimeContext, IDisposable
    {
        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
        }

        public void Dispose()
        {
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    [Flags]
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    [Flags]
    public enum PrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }
}

namespace Microsoft.SharePoint.ApplicationPages.ClientPickerQuery
{
    using Microsoft.SharePoint.Client;

    public class ClientPeoplePickerQueryParameters
    {
        public PrincipalType PrincipalType { get; set; }
        public PrincipalSource PrincipalSource { get; set; }
        public string QueryString { get; set; }
        public bool AllowEmailAddresses { get; set; }
        public bool AllowMultipleEntities { get; set; }
        public bool AllUrlZones { get; set; }
        public bool ForceClaims { get; set; }
        public int MaximumEntitySuggestions { get; set; }
        public bool Required { get; set; }
    }

    public static class ClientPeoplePickerWebServiceInterface
    {
        private static readonly HttpClient Http = new HttpClient();

        public static ClientResult<string> ClientPeoplePickerSearchUser(ClientRuntimeContext context, ClientPeoplePickerQueryParameters queryParams)
        {
            var result = new ClientResult<string>();
            // Each queued query makes its own REST POST when ExecuteQuery runs, with no
            // credentials attached, whereas the real client object model batches queued operations
            // into one request to client.svc.
            context.Queries.Add(() =>
            {
                var url = context.Url.TrimEnd('/') + "/_api/SP.UI.ApplicationPages.ClientPeoplePickerWebServiceInterface.clientPeoplePickerSearchUser";
                var body = new StringContent(JsonConvert.SerializeObject(new { queryParams }), Encoding.UTF8, "application/json");
                var response = Http.PostAsync(url, body).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                result.Value = (string)JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())["d"]["ClientPeoplePickerSearchUser"];
            });
            return result;
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string Description { get; set; }
        public string EntityType { get; set; }
        public Hashtable EntityData { get; set; } = new Hashtable();
    }
}
