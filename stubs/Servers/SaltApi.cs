// Part of the stand-in servers: salt-api, the REST front of a master that commands other
// machines. It is not rebuilt: it keeps minion keys, recorded jobs, pillar files and RabbitMQ
// users in memory, runs nothing, and answers in salt-api's shapes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public class SaltApi
    {
        private const string Accepted = "minions";
        private const string Pending = "minions_pre";
        private const string Rejected = "minions_rejected";
        private const string Denied = "minions_denied";
        private static readonly string[] KeyStates = { Accepted, Pending, Rejected, Denied };

        private readonly object _lock = new object();
        private readonly EventHub _events;
        private readonly string _user;
        private readonly string _password;
        private readonly string _eauth;
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        private readonly Dictionary<string, (string State, string Key)> _keys = new Dictionary<string, (string, string)>();
        private readonly Dictionary<string, string> _pillars = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _rabbitMqUsers = new Dictionary<string, string>();
        private readonly List<JsonObject> _jobs = new List<JsonObject>();
        private readonly string _masterPublicKey = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();

        public SaltApi(EventHub events, string user, string password, string eauth)
        {
            _events = events;
            _user = user;
            _password = password;
            _eauth = eauth;
        }

        public void AddPendingKey(string minionId)
        {
            lock (_lock)
            {
                _keys[minionId] = (Pending, RSA.Create(2048).ExportSubjectPublicKeyInfoPem());
            }
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/", () => Results.Json(new { @return = "Welcome" }));
            app.MapPost("/login", async (HttpRequest request) =>
            {
                var body = await ReadBody(request);
                if (!HasCredentials(body))
                {
                    return Results.Unauthorized();
                }

                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = true;
                // Salt-api's login answer also carries "start" and "perms" for the token; this
                // stub leaves both out and gives only token, user, eauth and expire.
                return Results.Json(new { @return = new[] { new { token, user = _user, eauth = _eauth, expire = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() } } });
            });
            app.MapPost("/run", async (HttpRequest request) =>
            {
                var body = await ReadBody(request);
                if (!HasCredentials(body))
                {
                    return Results.Unauthorized();
                }

                var orgId = request.Headers["X-Org-Id"].ToString();
                return (string)body["client"] switch
                {
                    "local_async" => RunJob(orgId, body),
                    "wheel" => RunWheel(body),
                    var client => Results.BadRequest($"Client '{client}' is not served."),
                };
            });
            app.MapGet("/keys", (HttpRequest request) =>
            {
                if (!_tokens.ContainsKey(request.Headers["X-Auth-Token"].ToString()))
                {
                    return Results.Unauthorized();
                }

                lock (_lock)
                {
                    var keys = new JsonObject { ["local"] = new JsonArray("master.pem", "master.pub") };
                    foreach (var state in KeyStates)
                    {
                        keys[state] = new JsonArray(_keys.Where(k => k.Value.State == state).Select(k => (JsonNode)k.Key).ToArray());
                    }

                    return Results.Json(new JsonObject { ["return"] = keys });
                }
            });
            app.MapGet("/events", StreamEvents);
            app.MapPost("/stub/minions", async (HttpRequest request) =>
            {
                AddPendingKey((string)(await ReadBody(request))["id"]);
                return Results.Ok();
            });
            app.MapPost("/stub/events", async (HttpRequest request) =>
            {
                var body = await ReadBody(request);
                var data = body["data"]?.AsObject() ?? new JsonObject();
                _events.Publish((string)data["orgId"] ?? request.Headers["X-Org-Id"].ToString(), (string)body["tag"], (JsonObject)data.DeepClone());
                return Results.Ok();
            });
            app.MapPost("/stub/disconnect", () =>
            {
                _events.DropStreams();
                return Results.Ok();
            });
            app.MapGet("/stub/pillar/{name}", (string name) =>
            {
                lock (_lock)
                {
                    return _pillars.TryGetValue(name, out var text) ? Results.Text(text) : Results.NotFound();
                }
            });
            app.MapGet("/stub/jobs", () =>
            {
                lock (_lock)
                {
                    return Results.Json(new JsonArray(_jobs.Select(job => job.DeepClone()).ToArray()));
                }
            });
        }

        private async Task StreamEvents(HttpContext context)
        {
            if (!_tokens.ContainsKey(context.Request.Query["token"].ToString()))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync("retry: 400\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
            var stream = _events.OpenStream();
            try
            {
                await foreach (var message in stream.Reader.ReadAllAsync(context.RequestAborted))
                {
                    // Each event goes out as a single data line; salt-api's /events stream writes
                    // a "tag:" line with the event's tag before each data line, so a client here
                    // sees only the data lines.
                    await context.Response.WriteAsync($"data: {message}\n\n", context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _events.CloseStream(stream);
            }
        }

        private bool HasCredentials(JsonObject body)
        {
            return body != null && (string)body["username"] == _user && (string)body["password"] == _password && (string)body["eauth"] == _eauth;
        }

        internal static async Task<JsonObject> ReadBody(HttpRequest request)
        {
            try
            {
                return (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                return new JsonObject();
            }
        }

        private static List<string> Strings(JsonNode node)
        {
            return node is JsonArray array ? array.Select(item => (string)item).ToList() : node == null ? new List<string>() : new List<string> { (string)node };
        }

        /// <summary>
        /// Records the job and, for each target whose key is accepted, publishes its return: the
        /// functions it was asked to run with their arguments, each a success with retcode 0.
        /// </summary>
        private IResult RunJob(string orgId, JsonObject body)
        {
            var jid = (string)body["jid"] ?? DateTime.UtcNow.ToString("yyyyMMddHHmmssffffff");
            var functions = Strings(body["fun"]);
            var arguments = body["arg"] as JsonArray ?? new JsonArray();
            List<string> minions;
            lock (_lock)
            {
                _jobs.Add(new JsonObject { ["jid"] = jid, ["orgId"] = orgId, ["request"] = body.DeepClone() });
                // Targets are taken as literal minion ids, so a glob such as "*" or "web*" matches
                // no minion here, unlike salt's local client, which by default matches tgt as a
                // glob against accepted minions.
                minions = Strings(body["tgt"]).Where(id => _keys.TryGetValue(id, out var key) && key.State == Accepted).ToList();
            }

            foreach (var minion in minions)
            {
                var returns = functions.Select((function, i) => (JsonNode)new JsonObject { ["fun"] = function, ["arg"] = arguments.ElementAtOrDefault(i)?.DeepClone() });
                _events.Publish(orgId, $"salt/job/{jid}/ret/{minion}", new JsonObject
                {
                    ["jid"] = jid,
                    ["id"] = minion,
                    ["fun"] = body["fun"]?.DeepClone(),
                    ["success"] = new JsonArray(functions.Select(_ => (JsonNode)true).ToArray()),
                    ["retcode"] = new JsonArray(functions.Select(_ => (JsonNode)0).ToArray()),
                    ["return"] = new JsonArray(returns.ToArray()),
                    ["metadata"] = body["metadata"]?.DeepClone(),
                    ["_stamp"] = Stamp(),
                });
            }

            return Results.Json(new { @return = new[] { new { jid, minions } } });
        }

        private IResult RunWheel(JsonObject body)
        {
            var function = (string)body["fun"];
            var arguments = body["arg"] as JsonArray ?? new JsonArray();
            JsonNode result;
            lock (_lock)
            {
                switch (function)
                {
                    case "key.print":
                        result = KeysByState(Matching(arguments.FirstOrDefault()));
                        break;
                    case "key.accept":
                        result = MoveKeys(Matching(arguments.FirstOrDefault()), Accepted, Rejected, (bool?)arguments.ElementAtOrDefault(1) == true, Denied, (bool?)arguments.ElementAtOrDefault(2) == true);
                        break;
                    case "key.reject":
                        result = MoveKeys(Matching(arguments.FirstOrDefault()), Rejected, Accepted, (bool?)arguments.ElementAtOrDefault(1) == true, Denied, (bool?)arguments.ElementAtOrDefault(2) == true);
                        break;
                    case "key.delete_dict":
                        var deleted = new JsonObject();
                        foreach (var state in KeyStates)
                        {
                            var ids = Strings(arguments.FirstOrDefault()?[state]).Where(id => _keys.TryGetValue(id, out var key) && key.State == state).ToList();
                            ids.ForEach(id => _keys.Remove(id));
                            deleted[state] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray());
                        }

                        result = deleted;
                        break;
                    case "key.gen_accept":
                        var minionId = (string)arguments.FirstOrDefault();
                        if (_keys.ContainsKey(minionId) && (bool?)body["kwarg"]?["force"] != true)
                        {
                            result = new JsonObject();
                            break;
                        }

                        using (var rsa = RSA.Create(2048))
                        {
                            var publicKey = rsa.ExportSubjectPublicKeyInfoPem();
                            _keys[minionId] = (Accepted, publicKey);
                            result = new JsonObject { ["priv"] = rsa.ExportRSAPrivateKeyPem(), ["pub"] = publicKey };
                        }

                        break;
                    case "key.finger_master":
                        result = new JsonObject { ["local"] = new JsonObject { ["master.pub"] = Fingerprint(_masterPublicKey) } };
                        break;
                    case "pillar_roots.write":
                        var path = (string)arguments.ElementAtOrDefault(1);
                        // Any path is stored as given, even an absolute one or one containing
                        // "..", and saltenv and index are ignored; salt's pillar_roots.write
                        // refuses such paths and writes under the pillar root of the chosen
                        // saltenv.
                        _pillars[path] = (string)arguments.FirstOrDefault();
                        result = $"Wrote data to file /srv/pillar/{path}";
                        break;
                    case "nisysmgmt.validate_or_create_rabbitmq_credentials":
                        var minion = (string)arguments.FirstOrDefault();
                        var created = !_rabbitMqUsers.ContainsKey(minion);
                        if (created)
                        {
                            _rabbitMqUsers[minion] = Guid.NewGuid().ToString("N");
                        }

                        result = new JsonObject { ["user"] = minion, ["created"] = created };
                        break;
                    case "nisysmgmt.unregister_minions":
                        var unregistered = Strings(arguments.FirstOrDefault());
                        foreach (var id in unregistered)
                        {
                            _keys.Remove(id);
                            _rabbitMqUsers.Remove(id);
                            _pillars.Remove($"http_{id}.sls");
                        }

                        result = new JsonArray(unregistered.Select(id => (JsonNode)id).ToArray());
                        break;
                    default:
                        return Results.BadRequest($"Wheel function '{function}' is not available.");
                }
            }

            var data = new JsonObject
            {
                ["fun"] = $"wheel.{function}",
                ["jid"] = DateTime.UtcNow.ToString("yyyyMMddHHmmssffffff"),
                ["success"] = true,
                ["return"] = result,
                ["_stamp"] = Stamp(),
            };
            return Results.Json(new JsonObject { ["return"] = new JsonArray(new JsonObject { ["tag"] = $"salt/wheel/{data["jid"]}", ["data"] = data }) });
        }

        /// <summary>
        /// The minion ids that a match names: "*" for all, a list, or one id.
        /// </summary>
        private List<string> Matching(JsonNode match)
        {
            // Only a bare "*" is expanded; any other pattern, such as "web*", is taken as a
            // literal id, unlike salt's wheel key functions, which match glob patterns.
            return match is JsonValue && (string)match == "*" ? _keys.Keys.ToList() : Strings(match);
        }

        private JsonObject KeysByState(IEnumerable<string> ids)
        {
            var result = new JsonObject();
            foreach (var state in KeyStates)
            {
                result[state] = new JsonObject(ids.Where(id => _keys.TryGetValue(id, out var key) && key.State == state).Distinct()
                    .Select(id => KeyValuePair.Create(id, (JsonNode)_keys[id].Key)));
            }

            return result;
        }

        /// <summary>
        /// Moves the pending keys among ids, and those in the optional states when asked, to the
        /// target state; answers with the ids now in it under the target state's name.
        /// </summary>
        private JsonObject MoveKeys(IEnumerable<string> ids, string target, string optional, bool includeOptional, string alsoOptional, bool includeAlsoOptional)
        {
            var moved = ids.Where(id => _keys.TryGetValue(id, out var key)
                && (key.State == Pending || (includeOptional && key.State == optional) || (includeAlsoOptional && key.State == alsoOptional))).ToList();
            moved.ForEach(id => _keys[id] = (target, _keys[id].Key));
            return new JsonObject { [target] = new JsonArray(moved.Select(id => (JsonNode)id).ToArray()) };
        }

        private static string Fingerprint(string publicKeyPem)
        {
            // The hash covers the whole PEM text, header lines and line breaks included, whereas
            // salt fingerprints the base64-decoded key body, so these fingerprints differ from
            // those a real master reports for the same key.
            var hash = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(publicKeyPem));
            return string.Join(":", hash.Select(b => b.ToString("x2")));
        }

        private static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
    }
}
