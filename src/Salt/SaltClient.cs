/*
 * Talks to a Salt master's REST API over one shared HttpClient, turning jobs, wheel calls and
 * key-management requests into JSON POSTs to /run and authenticated GETs to /keys. Every POST body
 * passes through CreateSaltApiRequest, which writes the configured username, password and eauth
 * into it, while the keys listing first fetches a token from /login. Calls run under static retry
 * policies shared by all instances: a 100 ms initial-backoff one for login and a 1 s one for run
 * and keys requests, each built with a retry count of 5. In the send and parse helpers, HTTP
 * transport errors and parse failures are rethrown as SkylineRuntimeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltClient : ISaltClient, IDisposable
    {
        /// <summary>
        /// Single HttpClient reused for every request this instance makes; it is released only by
        /// Dispose.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        private readonly string _saltApiUrl;
        private readonly Uri _saltApiRunUrl;
        private readonly Uri _saltApiKeysUrl;
        private readonly string _saltApiUser;
        private readonly string _saltApiPassword;
        private readonly string _saltApiEauth;
        private readonly ISaltSettings _settings;
        private readonly ILogger _logger;

        /// <summary>
        /// Set once Dispose(bool) has run, so later Dispose calls do nothing; volatile so each read
        /// sees the latest value across threads.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Static, so shared by every SaltClient; it uses the default 100 ms initial backoff and
        /// serves only the login request.
        /// </summary>
        private static readonly SaltClientResiliencePolicies _httpResiliencePoliciesGetToken = new SaltClientResiliencePolicies();
        /// <summary>
        /// Static retry policy with a 1 s initial backoff, used for both /run and /keys requests.
        /// </summary>
        private static readonly SaltClientResiliencePolicies _httpResiliencePoliciesJobs = new SaltClientResiliencePolicies(TimeSpan.FromSeconds(1));


        public SaltClient(ISaltSettings settings, ILogger logger)
        {
            _settings = settings;
            _logger = logger;

            _saltApiUrl = GetSaltApiUrl();
            _saltApiRunUrl = new Uri(_saltApiUrl + "/run");
            _saltApiKeysUrl = new Uri(_saltApiUrl + "/keys");
            _saltApiUser = settings.User;
            _saltApiPassword = settings.Password;
            _saltApiEauth = settings.ExternalAuth;
        }

        public Uri SaltApiRunUrl { get => _saltApiRunUrl; }
        public Uri SaltApiKeysUrl { get => _saltApiKeysUrl; }
        public string SaltApiBaseAddress { get => _saltApiUrl; }

        /// <summary>
        /// Posts only the credentials to /login under the login retry policy and returns the token
        /// of the first entry in the response's Return list. A non-success status left after the
        /// policy throws HttpRequestException from EnsureSuccessStatusCode, and an empty Return
        /// list throws from First. The request content is built once and handed to every attempt.
        /// </summary>
        public async Task<string> GetToken()
        {
            var content = CreateSaltApiRequest(new Dictionary<string, object>());
            var url = GetSaltApiLoginUrl();
            var response = await _httpResiliencePoliciesGetToken.GetWaitAndRetryPolicy(5, url, _logger)
                .ExecuteAsync(async () => await _httpClient.PostAsync(url, content)).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string responseContent = await response.Content.ReadAsStringAsync();
            var responseValues = responseContent.Deserialize<SaltTokenResponse>();
            return responseValues.Return.First().Token;
        }

        /// <summary>
        /// Writes the credentials into the caller's dictionary by indexer, so existing username,
        /// password or eauth entries are overwritten, and calling it again on the same dictionary,
        /// as each retry in SendSaltApiRunRequest does, does not throw.
        /// </summary>
        public StringContent CreateSaltApiRequest(IDictionary<string, object> saltApiRequestData)
        {
            saltApiRequestData["username"] = _saltApiUser;
            saltApiRequestData["password"] = _saltApiPassword;
            saltApiRequestData["eauth"] = _saltApiEauth;
            string serializedData = saltApiRequestData.Serialize();
            return new StringContent(serializedData, Encoding.UTF8,
                "application/json");
        }

        private string GetSaltApiUrl()
        {
            var protocol = _settings.Secure ? "https" : "http";
            return $"{protocol}://{_settings.Host}:{_settings.Port}";
        }

        private Uri GetSaltApiLoginUrl()
        {
            return new Uri(_saltApiUrl + "/login");
        }

        /// <summary>
        /// The /run response is discarded; failure is reported only through the exceptions
        /// SendSaltApiRunRequest throws.
        /// </summary>
        public async Task ExecuteJobAsync(JobEntry job)
        {
            var serializedJobRequestData = GetSaltApiRunJobRequestData(job);
            await
                SendSaltApiRunRequest(job.GetOrgId(), serializedJobRequestData);
        }

        public async Task<WheelResultData> ExecuteWheelAsync(string orgId, SaltWheel wheel)
        {
            var serializedWheelRequestData = GetSaltApiRunWheelRequestData(wheel);
            var response = await
                SendSaltApiRunRequest(orgId, serializedWheelRequestData);
            return await GetWheelResult(response);
        }

        public async Task<SaltKeysResult> GetSaltKeysAsync(string orgId)
        {
            HttpResponseMessage response = await
                SendSaltApiKeysRequest(orgId);
            return await GetKeysResult(response);
        }

        /// <summary>
        /// Runs the wheel named by SaltWheelKeyPrintFunctionName with the match argument "*" and
        /// splits its returned dictionary into the four key-state maps.
        /// </summary>
        public async Task<SaltKeysResultDetailed> GetSaltKeysDetailedAsync(string orgId)
        {
            var wheel = new SaltWheel
            {
                Fun = JobMetadataConstants.SaltWheelKeyPrintFunctionName,
                Arg = new List<object>
                                   {
                                       "*"
                                   }
            };
            var result = await ExecuteWheelAsync(orgId, wheel);
            return GetSaltKeysDetailedResult(result);
        }

        /// <summary>
        /// A category missing from the wheel's Return dictionary leaves its out value null, which
        /// GetMinionKeysDictionary turns into a null map rather than an empty one.
        /// </summary>
        private static SaltKeysResultDetailed GetSaltKeysDetailedResult(WheelResultData result)
        {
            var resultDictionary = result.Return as IDictionary<string, object>;
            resultDictionary.TryGetValue("minions", out var minions);
            resultDictionary.TryGetValue("minions_denied", out var minionsDenied);
            resultDictionary.TryGetValue("minions_pre", out var minionsPending);
            resultDictionary.TryGetValue("minions_rejected", out var minionsRejected);

            
            return new SaltKeysResultDetailed(GetMinionKeysDictionary(minions),
                GetMinionKeysDictionary(minionsDenied), 
                GetMinionKeysDictionary(minionsPending), 
                GetMinionKeysDictionary(minionsRejected));
        }
        private static Dictionary<string, string> GetMinionKeysDictionary(object dictionaryObject)
        {
            // Copies the entries with each value cast to string, so a non-string value throws
            // InvalidCastException; anything that is not an IDictionary<string, object>, null
            // included, gives null.
            return dictionaryObject is IDictionary<string, object> dictionary ? dictionary.ToDictionary(k => k.Key, k => (string) k.Value) : null;
        }

        /// <summary>
        /// The request message is created inside the retried lambda because an HttpRequestMessage
        /// can be sent only once, so each attempt needs a fresh one; the same data dictionary is
        /// reused and refilled with credentials each time.
        /// </summary>
        private async Task<HttpResponseMessage> SendSaltApiRunRequest(string orgId, IDictionary<string, object> saltApiRequestData)
        {
            try
            {
                var url = SaltApiRunUrl;
                var response = await _httpResiliencePoliciesJobs.GetWaitAndRetryPolicy(5, url, _logger)
                    .ExecuteAsync(async () =>
                    {
                        var requestMessage = CreatePostSaltApiRunRequestMessage(url, orgId, saltApiRequestData);
                        return await _httpClient.SendAsync(requestMessage);
                    }).ConfigureAwait(false);

                // Once retries are used up, a non-success status becomes a SkylineRuntimeException
                // whose message is the response body.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    throw new SkylineRuntimeException(errorBody);
                }
                return response;
            }
            catch (Exception exception) when (exception is HttpRequestException ||
                                              exception is WebException)
            {
                // Only HttpRequestException and WebException are wrapped here; other exception
                // types thrown in the try block propagate as they are.
                throw new SkylineRuntimeException("Exception occured while posting job to salt-api", exception);
            }
        }

        private HttpRequestMessage CreatePostSaltApiRunRequestMessage(Uri uri, string orgId, IDictionary<string, object> saltApiRequestData)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            requestMessage.Headers.Add("X-Org-Id", orgId);
            requestMessage.Content = CreateSaltApiRequest(saltApiRequestData);
            return requestMessage;
        }

        /// <summary>
        /// Unlike /run, /keys is called with a token header instead of credentials in a body, so a
        /// token is fetched from /login on every call and reused across the retry attempts.
        /// GetToken runs inside the try, so its HttpRequestException on a failed login is wrapped
        /// as well.
        /// </summary>
        private async Task<HttpResponseMessage> SendSaltApiKeysRequest(string orgId)
        {
            try
            {
                string token = await GetToken();
                var url = SaltApiKeysUrl;
                var response = await _httpResiliencePoliciesJobs.GetWaitAndRetryPolicy(5, url, _logger)
                  .ExecuteAsync(async () =>
                  {
                      var requestMessage = CreateGetSaltApiKeysRequestMessage(url, token, orgId);
                      return await _httpClient.SendAsync(requestMessage);
                  }).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    throw new SkylineRuntimeException(errorBody);
                }
                return response;
            }
            catch (Exception exception) when (exception is HttpRequestException ||
                                              exception is WebException)
            {
                throw new SkylineRuntimeException("Exception occured when getting keys from salt-api", exception);
            }
        }

        private HttpRequestMessage CreateGetSaltApiKeysRequestMessage(Uri uri, string token, string orgId)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            requestMessage.Headers.Add("X-Auth-Token", token);
            requestMessage.Headers.Add("X-Org-Id", orgId);
            requestMessage.Headers.Add("Accept", "application/json");
            return requestMessage;
        }

        /// <summary>
        /// Maps the first Return entry's Data onto WheelResultData, copying _stamp into Timestamp.
        /// Any failure here, whether malformed JSON, an empty Return list or null Data, is wrapped
        /// in SkylineRuntimeException with the original as inner exception.
        /// </summary>
        private async Task<WheelResultData> GetWheelResult(HttpResponseMessage response)
        {
            try
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                var deserializedResponse = responseBody.DeserializeCustomObject<WheelResponse>();
                var data = deserializedResponse.Return.First().Data;
                return new WheelResultData
                {
                    Jid = data.Jid,
                    Success = data.Success,
                    Return = data.Return,
                    Timestamp = data._stamp
                };
            }
            catch (Exception exception)
            {
                throw new SkylineRuntimeException("Caught error while trying to parse response of salt wheel",
                    exception);
            }
        }

        /// <summary>
        /// Only the length of minions_pre is used: a response listing three pending IDs yields
        /// PendingCount 3. A missing list makes Count throw, which the catch wraps like any other
        /// parse error.
        /// </summary>
        private async Task<SaltKeysResult> GetKeysResult(HttpResponseMessage response)
        {
            try
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                var deserializedResponse = responseBody.Deserialize<KeysResponse>();
                var minionsPre = deserializedResponse.Return.minions_pre;

                return new SaltKeysResult(minionsPre.Count());
            }
            catch (Exception exception)
            {
                throw new SkylineRuntimeException("Caught error while trying to parse response of salt keys", exception);
            }
        }

        /// <summary>
        /// Runs the accept, delete and reject wheels one after another, each only for the requests
        /// whose action selects it; an exception in any wheel call stops the later ones. FailedIds
        /// is the requested IDs minus the succeeded ones by set difference, so duplicates appear
        /// once, and an ID whose action matches no filter always lands there. Example: a Accept, b
        /// Delete, c Reject, with the accept wheel reporting [a], delete succeeding and the reject
        /// wheel returning Success false, gives succeeded [a, b] and failed [c].
        /// </summary>
        public async Task<MinionKeyActionResponseModel> ManageKeysAsync(string orgId,
            IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions)
        {
            var allKeys = authorizedKeyActions.Select(t => t.Id).ToList();

            var keyAcceptSucceededIds = await KeyAcceptAsync(orgId, authorizedKeyActions);
            var keyDeleteSucceededIds = await KeyDeleteAsync(orgId, authorizedKeyActions);
            var keyRejectSucceededIds = await KeyRejectAsync(orgId, authorizedKeyActions);

            var allSucceededIds = keyAcceptSucceededIds.Concat(keyDeleteSucceededIds).Concat(keyRejectSucceededIds).ToList();

            var failedIds = allKeys.Except(allSucceededIds).ToList();

            // ActivateAcceptSucceededIds receives the IDs from all three actions, not only
            // accepts.
            return new MinionKeyActionResponseModel
            {
                ActivateAcceptSucceededIds = allSucceededIds,
                FailedIds = failedIds
            };
        }

        private async Task<IEnumerable<string>> KeyAcceptAsync(string orgId,
            IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions)
        {
            // Accept, the default action, and ActivateAccept both run key.accept.
            var keys = GetKeys(authorizedKeyActions, t => t.Action == ManageKeysAction.Accept || t.Action == ManageKeysAction.ActivateAccept);

            // With no Accept or ActivateAccept requests no wheel is called at all.
            if (!keys.Any())
            {
                return Enumerable.Empty<string>();
            }

            var acceptKeysWheelResultData = await ExecuteWheelAsync(orgId, CreateAcceptKeysWheel(keys));
            // On Success false no IDs are returned, so ManageKeysAsync puts every requested accept
            // into FailedIds.
            if (!acceptKeysWheelResultData.Success)
            {
                _logger.LogWarning($"key.accept wheel result {nameof(acceptKeysWheelResultData.Success)} = false.");
                return Enumerable.Empty<string>();
            }

            // Succeeded IDs are whatever the wheel lists under "minions" in its Return.
            return ProcessManageKeysWheelResult(acceptKeysWheelResultData, "minions");
        }

        /// <summary>
        /// Returns the string elements of the list stored under key in a dictionary-shaped Return;
        /// a non-dictionary Return or a missing key yields an empty sequence, and OfType drops
        /// non-string elements. The result is lazy and is materialized by the ToList in
        /// ManageKeysAsync.
        /// </summary>
        private static IEnumerable<string> ProcessManageKeysWheelResult(WheelResultData manageKeysWheelResultData, string key)
        {
            if (manageKeysWheelResultData.Return is IDictionary<string, object> dictionary &&
                dictionary.TryGetValue(key, out var success))
            {
                return (success as IEnumerable<object>).OfType<string>();
            }
            return Enumerable.Empty<string>();
        }

        private IEnumerable<string> GetKeys(IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions, Func<MinionKeyActionRequestModel, bool> filter)
        {
            // ToList fixes the selection so the Any check and the later serialization see the same
            // IDs without filtering the input again.
            return authorizedKeyActions.Where(filter).Select(t => t.Id).ToList();
        }

        private SaltWheel CreateAcceptKeysWheel(IEnumerable<string> keys)
        {
            // keys is one element of Arg, so the whole ID list forms the first positional
            // argument.
            return new SaltWheel()
            {
                Fun = JobMetadataConstants.SaltWheelKeyAcceptFunctionName,
                Arg = new List<object>()
                {
                    keys,
                    true, // Include_rejected
                    true // include_denied
                }
            };
        }

        private async Task<IEnumerable<string>> KeyDeleteAsync(string orgId, IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions)
        {
            var keys = GetKeys(authorizedKeyActions, t => t.Action == ManageKeysAction.Delete);

            if (!keys.Any())
            {
                return Enumerable.Empty<string>();
            }

            var deleteKeysWheelResultData = await ExecuteWheelAsync(orgId, CreateDeleteKeysWheel(keys));

            // On success every requested ID counts as deleted, whichever state its key was in.
            if (!deleteKeysWheelResultData.Success)
            {
                _logger.LogWarning($"key.delete_dict wheel result {nameof(deleteKeysWheelResultData.Success)} = false.");
                return Enumerable.Empty<string>();
            }

            // salt-api doesn't return minions that are deleted
            return keys;
        }

        private SaltWheel CreateDeleteKeysWheel(IEnumerable<string> keys)
        {
            // Each of the four state names gets its own copy of the same ID list inside a single
            // dictionary argument.
            return new SaltWheel
            {
                Fun = JobMetadataConstants.SaltWheelKeyDeleteFunctionName,
                Arg = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        { "minions", keys.ToList() },
                        { "minions_pre", keys.ToList() },
                        { "minions_rejected", keys.ToList() },
                        { "minions_denied", keys.ToList() },
                    }
                }
            };
        }

        private async Task<IEnumerable<string>> KeyRejectAsync(string orgId, IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions)
        {
            var keys = GetKeys(authorizedKeyActions, t => t.Action == ManageKeysAction.Reject);

            if (!keys.Any())
            {
                return Enumerable.Empty<string>();
            }

            var rejectKeysWheelResultData = await ExecuteWheelAsync(orgId, CreateRejectKeysWheel(keys));

            if (!rejectKeysWheelResultData.Success)
            {
                _logger.LogWarning($"key.reject wheel result {nameof(rejectKeysWheelResultData.Success)} = false.");
                return Enumerable.Empty<string>();
            }

            // Rejected IDs are read from "minions_rejected", not "minions" as for accept.
            return ProcessManageKeysWheelResult(rejectKeysWheelResultData, "minions_rejected");
        }

        private SaltWheel CreateRejectKeysWheel(IEnumerable<string> keys)
        {
            return new SaltWheel
            {
                Fun = JobMetadataConstants.SaltWheelKeyRejectFunctionName,
                Arg = new List<object>()
                {
                    keys, // this is match which also supports a list
                    true, // Include_accepted
                    true // include_denied
                }
            };
        }

        /// <summary>
        /// Runs the key-generation wheel for minionId with force set to true and returns the "priv"
        /// and "pub" strings from its Return. A missing entry makes the indexer throw
        /// KeyNotFoundException, and a Return that is not a dictionary leaves returnData null, so
        /// the indexer throws NullReferenceException.
        /// </summary>
        public async Task<(string privateKey, string publicKey)> GenerateApprovedKeys(string orgId, string minionId)
        {
            var result = await ExecuteWheelAsync(orgId, new SaltWheel {
                Fun = JobMetadataConstants.SaltWheelKeyGenAcceptFunctionName,
                Arg = new List<object>() { minionId },
                KeywordArgs = new Dictionary<string, object>() 
                { 
                    { "force", true } 
                }
            });
            var returnData = result.Return as IDictionary<string, object>;
            return new(returnData["priv"] as string, returnData["pub"] as string);
        }

        /// <summary>
        /// Reads Return["local"]["master.pub"]; the wheel has no Arg or KeywordArgs, so both are
        /// sent as empty collections.
        /// </summary>
        public async Task<string> GetSaltMasterFingerprint(string orgId)
        {
            var result = await ExecuteWheelAsync(orgId, new SaltWheel
            {
                Fun = JobMetadataConstants.SaltWheelKeyMasterFingerFunctionName
            });
            var returnData = result.Return as IDictionary<string, object>;
            var local = returnData["local"] as IDictionary<string, object>;
            return local["master.pub"] as string;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed HttpClient is released, and only when disposing is true; with false
        /// nothing is released but the flag is still set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
                _httpClient?.Dispose();

            _disposed = true;
        }

        #region Salt Request creation

        /// <summary>
        /// Builds the /run body for a job. When Arg is null, one empty argument list is made per
        /// entry of Fun so the argument lists line up with the functions, and null entries inside a
        /// given Arg are replaced the same way. Example: Fun [f1, f2] with Arg null gives [[], []],
        /// and Arg [null, [x]] gives [[], [x]].
        /// </summary>
        internal static Dictionary<string, object> GetSaltApiRunJobRequestData(JobEntry job)
        {
            var args = job.Config.Arg ?? job.Config.Fun.Select(f => new List<object>()).ToList();
            var parsedArgs = new List<List<object>>();
            foreach (var arg in args)
            {
                if (arg != null)
                {
                    parsedArgs.Add(arg);
                }
                else // null args causes salt jobs to fail with an exception
                {
                    parsedArgs.Add(new List<object>());
                }
            }
            return new Dictionary<string, object>()
            {
                { "client", "local_async" },
                { "jid", job.Jid },
                { "tgt", job.Config.Tgt },
                { "tgt_type", "list" },
                { "fun", job.Config.Fun },
                { "arg", parsedArgs },
                { "metadata", job.Metadata },
            };
        }

        /// <summary>
        /// Null Arg or KeywordArgs are sent as an empty list and an empty object rather than null.
        /// </summary>
        internal static Dictionary<string, object> GetSaltApiRunWheelRequestData(SaltWheel wheel)
        {
            return new Dictionary<string, object>()
            {
                { "client", "wheel" },
                { "fun", wheel.Fun },
                { "arg", wheel.Arg ?? new List<object>() },
                { "kwarg", wheel.KeywordArgs ?? new Dictionary<string, object>() },
            };
        }
        #endregion
        /// <summary>
        /// Positional order is file content first, then file name.
        /// </summary>
        public Task<WheelResultData> WriteHttpCredentials(string orgId, string fileContent, string fileName)
        {
            return ExecuteWheelAsync(orgId,
                    new SaltWheel
                    {
                        Fun = JobMetadataConstants.SaltWheelWritePillarRootsFile,
                        Arg = new List<object> { fileContent, fileName },
                    });
        }

        public Task<WheelResultData> ValidateOrCreateRabbitMQCredentials(string orgId, string minionId)
        {
            return ExecuteWheelAsync(orgId,
                    new SaltWheel
                    {
                        Fun = JobMetadataConstants.SaltWheelValidateOrCreateRabbitMQCredentials,
                        Arg = new List<object> { minionId },
                    });
        }

        /// <summary>
        /// The wheel result is discarded, Success flag included, so only exceptions report failure;
        /// the minions sequence is sent as one positional argument.
        /// </summary>
        public async Task DeleteMinionsSaltData(string orgId, IEnumerable<string> minions)
        {
            await ExecuteWheelAsync(orgId,
                    new SaltWheel
                    {
                        Fun = JobMetadataConstants.SaltDeleteMinionsData,
                        Arg = new List<object> { minions },
                    });
        }

        /// <summary>
        /// Body of the /login response; only the first entry's Token is used.
        /// </summary>
        private class SaltTokenResponse
        {
            public IEnumerable<SaltToken> Return { get; set; }
        }

        private class SaltToken
        {
            public string Token { get; set; }
        }

        private class MinionsResponse
        {
            public IEnumerable<IDictionary<string, object>> Return { get; set; }
        }
        /// <summary>
        /// Return is a single object here, unlike the list-shaped Return of the login and wheel
        /// responses.
        /// </summary>
        private class KeysResponse
        {
            public Key Return { get; set; }
        }

        private class Key
        {
            public IEnumerable<string> minions_pre { get; set; }
        }
        private class WheelResponse
        {
            public IEnumerable<WheelReturn> Return { get; set; }
        }

        private class WheelReturn
        {
            public WheelData Data { get; set; }
        }

        private class WheelData
        {
            public string Jid { get; set; }
            public bool Success { get; set; }
            public object Return { get; set; }
            /// <summary>
            /// Copied into WheelResultData.Timestamp by GetWheelResult.
            /// </summary>
            public DateTime _stamp { get; set; }
        }
    }
}
