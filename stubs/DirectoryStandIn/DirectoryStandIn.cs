// Stand-in for Azure AD sign-in, its Graph API (1.6) and SharePoint Online's people picker, over a directory
// JSON file held in memory: {"tenant": {...}, "users": [...], "groups": [{objectId, displayName, members: [ids]}]}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class DirectoryStandIn
{
    public static void Main(string[] args)
    {
        Start(args[0], args[1]).WaitForShutdown();
    }

    public static WebApplication Start(string url, string directoryFile)
    {
        var directory = JObject.Parse(File.ReadAllText(directoryFile));
        var users = (JArray)directory["users"];
        var groups = (JArray)directory["groups"];
        users.ToList().ForEach(u => u["objectType"] = "User");
        groups.ToList().ForEach(g => g["objectType"] = "Group");
        var tokens = new ConcurrentDictionary<string, bool>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        JToken Find(JArray items, string id) => items.FirstOrDefault(i => Same(i["objectId"], id) || Same(i["userPrincipalName"], id));
        bool Contains(JToken group, string id) => group["members"].Any(m => (string)m == id || Find(groups, (string)m) is JToken subGroup && Contains(subGroup, id));
        IResult Found(JToken item, Func<JToken, object> answer)
        {
            var result = item == null ? Results.NotFound() : answer(item);
            return result as IResult ?? Json((JToken)result);
        }

        // Any POST gets a fresh GUID as bearer token here, with no check of client credentials and
        // no expiry, unlike Azure AD, which checks the credentials and issues an expiring JWT.
        app.MapPost("/{tenant}/oauth2/token", () =>
        {
            var token = Guid.NewGuid().ToString();
            tokens[token] = true;
            return Json(new JObject { ["access_token"] = token, ["token_type"] = "Bearer" });
        });
        // The api-version query parameter is ignored here, though Azure AD Graph rejects requests
        // without it.
        var graph = app.MapGroup("/{tenant}").AddEndpointFilter(async (context, next) =>
            tokens.ContainsKey(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "")) ? await next(context) : Results.Unauthorized());
        graph.MapGet("/tenantDetails", () => Values(new[] { directory["tenant"] }));
        graph.MapGet("/users", (HttpRequest request) => Values(Filter(users, request)));
        graph.MapGet("/users/{id}", (string id) => Found(Find(users, id), u => u));
        graph.MapPost("/users", async (HttpRequest request) =>
        {
            var user = await Body(request);
            user["objectId"] = Guid.NewGuid().ToString();
            user["objectType"] = "User";
            user.Remove("passwordProfile");
            users.Add(user);
            return Results.Text(user.ToString(), "application/json", null, 201);
        });
        graph.MapPatch("/users/{id}", async (string id, HttpRequest request) =>
        {
            var changes = await Body(request);
            changes.Remove("passwordProfile");
            return Found(Find(users, id), u => { ((JObject)u).Merge(changes); return Results.NoContent(); });
        });
        graph.MapDelete("/users/{id}", (string id) => Found(Find(users, id), u => { u.Remove(); return Results.NoContent(); }));
        graph.MapPost("/users/{id}/getMemberGroups", (string id) =>
            Found(Find(users, id), u => new JObject { ["value"] = new JArray(groups.Where(g => Contains(g, (string)u["objectId"])).Select(g => g["objectId"])) }));
        graph.MapGet("/users/{id}/memberOf", (string id) =>
            Found(Find(users, id), u => Values(groups.Where(g => g["members"].Any(m => (string)m == (string)u["objectId"])))));
        graph.MapGet("/groups", (HttpRequest request) => Values(Filter(groups, request)));
        graph.MapPost("/groups", async (HttpRequest request) =>
        {
            var group = await Body(request);
            group["objectId"] = Guid.NewGuid().ToString();
            group["members"] = new JArray();
            groups.Add(group);
            return Results.Text(group.ToString(), "application/json", null, 201);
        });
        graph.MapGet("/groups/{id}", (string id) => Found(Find(groups, id), g => g));
        graph.MapGet("/groups/{id}/members", (string id) =>
            Found(Find(groups, id), g => Values(g["members"].Select(m => Find(users, (string)m) ?? Find(groups, (string)m)))));

        // No bearer token is checked here, unlike SharePoint Online, and only PrincipalType bits 1
        // (users) and 4 (security groups) yield entries.
        app.MapPost("/_api/SP.UI.ApplicationPages.ClientPeoplePickerWebServiceInterface.clientPeoplePickerSearchUser", async (HttpRequest request) =>
        {
            var query = (await Body(request))["queryParams"];
            var term = (string)query["QueryString"];
            bool Matches(JToken item) => new[] { "displayName", "mail", "userPrincipalName" }.Any(p => ((string)item[p])?.StartsWith(term, StringComparison.OrdinalIgnoreCase) == true);
            var entities = new List<JObject>();
            if (((int)query["PrincipalType"] & 1) != 0)
            {
                entities.AddRange(users.Where(Matches).Select(UserEntity));
            }
            if (((int)query["PrincipalType"] & 4) != 0)
            {
                entities.AddRange(groups.Where(Matches).Select(g => new JObject
                {
                    ["Key"] = "c:0t.c|tenant|" + g["objectId"], ["DisplayText"] = g["displayName"], ["EntityType"] = "SecGroup",
                    ["EntityData"] = new JObject { ["ObjectId"] = g["objectId"] }
                }));
            }
            var answer = new JArray(entities.Take((int)query["MaximumEntitySuggestions"]));
            return Json(new JObject { ["d"] = new JObject { ["ClientPeoplePickerSearchUser"] = answer.ToString(Formatting.None) } });
        });
        app.Start();
        return app;
    }

    private static JObject UserEntity(JToken user)
    {
        var data = new JObject { ["ObjectId"] = user["objectId"], ["Department"] = user["department"], ["Email"] = user["mail"] };
        if (user["otherMails"]?.FirstOrDefault() != null)
        {
            data["OtherMails"] = user["otherMails"].First();
        }
        return new JObject
        {
            ["Key"] = "i:0#.f|membership|" + user["userPrincipalName"], ["DisplayText"] = user["displayName"],
            ["Description"] = user["mail"], ["EntityType"] = "User", ["EntityData"] = data
        };
    }

    private static bool Same(JToken value, string id)
    {
        return string.Equals((string)value, id, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<JToken> Filter(JArray items, HttpRequest request)
    {
        // Only startswith and eq clauses are read, and an item passes if any clause matches, so
        // "and" between clauses acts as "or" here, unlike Graph's OData filter.
        var clauses = Regex.Matches(request.Query["$filter"].ToString(), @"startswith\((\w+),'((?:[^']|'')*)'\)|(\w+) eq '((?:[^']|'')*)'");
        return items.Where(i => clauses.Count == 0 || clauses.Any(c => c.Groups[1].Success
            ? ((string)i[c.Groups[1].Value])?.StartsWith(c.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase) == true
            : Same(i[c.Groups[3].Value], c.Groups[4].Value.Replace("''", "'"))));
    }

    private static async Task<JObject> Body(HttpRequest request)
    {
        return JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    }

    private static IResult Json(JToken token)
    {
        return Results.Text(token.ToString(Formatting.None), "application/json");
    }

    private static IResult Values(IEnumerable<JToken> items)
    {
        return Json(new JObject { ["value"] = new JArray(items) });
    }
}
