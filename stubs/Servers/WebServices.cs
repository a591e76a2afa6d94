// Part of the stand-in servers: the web services the library calls besides salt-api. The events
// service queues salt-api's events per org; the licence service always refuses (it never grants a
// licence); file ingestion keeps uploaded files in memory; the auth service keeps policy
// templates, policies and permanent API keys in memory. Every route wants an x-ni-api-key header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers
{
    public static class WebServices
    {
        public static void Map(WebApplication app, EventHub events)
        {
            var services = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
                string.IsNullOrEmpty(context.HttpContext.Request.Headers["x-ni-api-key"]) ? Results.Unauthorized() : await next(context));
            MapEvents(services, events);
            MapLicenses(services);
            MapFiles(services);
            MapAuth(services);
        }

        private static string OrgId(HttpRequest request) => request.Headers["X-Org-Id"].ToString();

        private static void MapEvents(RouteGroupBuilder services, EventHub events)
        {
            services.MapPost("nisysmgmtevent/v1/events/retrieve", async (HttpRequest request) =>
                Results.Json(new JsonObject { ["events"] = events.Retrieve(OrgId(request), (int?)(await SaltApi.ReadBody(request))["maxBatchSize"] ?? 0) }));
            services.MapPost("nisysmgmtevent/v1/events/acknowledge", async (HttpRequest request) =>
                events.Acknowledge(OrgId(request), (string)(await SaltApi.ReadBody(request))["id"]) ? Results.Ok() : Results.NotFound());
        }

        private static JsonObject NotLicensed(JsonNode component) => new JsonObject
        {
            ["name"] = (string)component["name"],
            ["version"] = (string)component["version"],
            ["status"] = "NOT_LICENSED",
            ["remainingDays"] = 0,
            ["isServerCheckout"] = false,
        };

        private static void MapLicenses(RouteGroupBuilder services)
        {
            services.MapPost("nilicense/v1/components/statuses", async (HttpRequest request) =>
            {
                var components = (await SaltApi.ReadBody(request))["components"] as JsonArray ?? new JsonArray();
                return Results.Json(new JsonObject { ["result"] = new JsonArray(components.Select(c => (JsonNode)NotLicensed(c)).ToArray()) });
            });
            services.MapPost("nilicense/v1/components/checkout-user-licenses", async (HttpRequest request) =>
            {
                var body = await SaltApi.ReadBody(request);
                var components = body["components"] as JsonArray ?? new JsonArray();
                var failures = (body["users"] as JsonArray ?? new JsonArray())
                    .SelectMany(user => components.Select(c => (JsonNode)new JsonObject { ["user"] = (string)user, ["componentStatus"] = NotLicensed(c) }));
                return Results.Json(new JsonObject { ["successes"] = new JsonArray(), ["failures"] = new JsonArray(failures.ToArray()) });
            });
            services.MapPost("nilicense/v1/components/checkin-user-licenses", () =>
                Results.Conflict(new { message = "No licence is checked out for these users." }));
        }

        private static void MapFiles(RouteGroupBuilder services)
        {
            var files = new Dictionary<string, string>();
            services.MapPost("nifile/v1/service-groups/Default/upload-files", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["file"];
                if (file == null)
                {
                    return Results.BadRequest(new { message = "The form has no file." });
                }

                using var reader = new StreamReader(file.OpenReadStream());
                var id = Guid.NewGuid().ToString("N");
                var text = await reader.ReadToEndAsync();
                lock (files)
                {
                    files[id] = text;
                }

                return Results.Json(new { uri = $"{request.Scheme}://{request.Host}/nifile/v1/service-groups/Default/files/{id}/data" });
            });
            services.MapGet("nifile/v1/service-groups/Default/files/{id}/data", (string id) =>
            {
                lock (files)
                {
                    return files.TryGetValue(id, out var text) ? Results.Text(text, "text/csv") : Results.NotFound();
                }
            });
        }

        private static void MapAuth(RouteGroupBuilder services)
        {
            var templates = new[]
            {
                new JsonObject { ["id"] = "template-user", ["name"] = "Systems user", ["type"] = "user", ["builtIn"] = true },
                new JsonObject { ["id"] = "template-service", ["name"] = "Systems service", ["type"] = "service", ["builtIn"] = true },
            };
            var policies = new Dictionary<string, JsonObject>();
            var keys = new List<JsonObject>();

            services.MapGet("niauth/v1/policy-templates", (HttpRequest request) =>
            {
                string Query(string key) => request.Query.TryGetValue(key, out var value) ? value.ToString() : null;
                var (type, name, builtIn, ids) = (Query("type"), Query("name"), Query("builtIn") is string flag ? bool.Parse(flag) : (bool?)null, Query("id")?.Split(','));
                var matching = templates.Where(t => (type == null || (string)t["type"] == type) && (name == null || (string)t["name"] == name)
                    && (builtIn == null || (bool)t["builtIn"] == builtIn) && (ids == null || ids.Contains((string)t["id"])));
                return Results.Json(new JsonObject { ["policyTemplates"] = new JsonArray(matching.Select(t => t.DeepClone()).ToArray()) });
            });
            services.MapPost("niauth/v1/policies", async (HttpRequest request) =>
            {
                var body = await SaltApi.ReadBody(request);
                var templateId = (string)body["templateId"];
                if (!templates.Any(t => (string)t["id"] == templateId))
                {
                    return Results.NotFound(new { message = $"Policy template '{templateId}' does not exist." });
                }

                var policy = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["name"] = (string)body["name"],
                    ["type"] = (string)body["type"],
                    ["templateId"] = templateId,
                    ["workspace"] = (string)body["workspace"],
                    ["properties"] = body["properties"]?.DeepClone() ?? new JsonObject(),
                };
                lock (policies)
                {
                    policies[(string)policy["id"]] = policy;
                }

                return Results.Json(policy);
            });
            services.MapGet("niauth/v1/keys", (HttpRequest request) =>
            {
                var name = request.Query.TryGetValue("name", out var value) ? value.ToString() : null;
                lock (keys)
                {
                    var named = keys.Where(k => name == null || (string)k["name"] == name).Select(k => (JsonNode)new JsonObject { ["id"] = (string)k["id"], ["name"] = (string)k["name"] });
                    return Results.Json(new JsonObject { ["keys"] = new JsonArray(named.ToArray()) });
                }
            });
            services.MapPost("niauth/v1/keys", async (HttpRequest request) =>
            {
                var body = await SaltApi.ReadBody(request);
                var policyIds = (body["policyIds"] as JsonArray ?? new JsonArray()).Select(p => (string)p).ToList();
                lock (keys)
                {
                    if (keys.Any(k => (string)k["name"] == (string)body["name"]))
                    {
                        return Results.Conflict(new { message = $"A key named '{body["name"]}' exists." });
                    }

                    lock (policies)
                    {
                        if (policyIds.Any(id => !policies.ContainsKey(id)))
                        {
                            return Results.BadRequest(new { message = "A policy of the key does not exist." });
                        }
                    }

                    var key = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["name"] = (string)body["name"],
                        ["secret"] = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)),
                        ["policyIds"] = new JsonArray(policyIds.Select(p => (JsonNode)p).ToArray()),
                        ["defaultWorkspace"] = (string)body["defaultWorkspace"],
                    };
                    keys.Add(key);
                    return Results.Json(key);
                }
            });
            services.MapDelete("niauth/v1/keys/{id}", (string id) =>
            {
                lock (keys)
                {
                    return keys.RemoveAll(k => (string)k["id"] == id) > 0 ? Results.NoContent() : Results.NotFound();
                }
            });
        }
    }
}
