using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenlaTix.Factory;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// Client of the back office's IDO web service (MGRestService, JSON). Server, configuration,
    /// ION flag and token are read from Shared.LocalSettings at each call, so a short-lived
    /// instance always uses the current session. A call that finds no token gets one first. A
    /// call made while offline, or that cannot reach the server, answers MessageCode 602.
    /// </summary>
    public class RestService
    {
        private const int OfflineCode = 602;
        /// <summary>
        /// How long a network check stands before CheckNetwork asks the server again.
        /// </summary>
        private static readonly TimeSpan OnlineCheckInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// One client for all instances. The server certificate is checked against the platform's
        /// store.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private readonly string userName;
        private readonly string password;

        /// <summary>
        /// The user and password are the credentials of the token requests; without them the
        /// session's are used. The meaning of the third argument, which every caller passes as
        /// true, is not visible from the callers, and it changes nothing here.
        /// </summary>
        public RestService(string userName = null, string password = null, bool signIn = false)
        {
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// Loads a collection. restPath is the service path as RESTIntegration builds it
        /// ("json/{ido}/{properties}/adv/?..."), used as it is; ido only names the result.
        /// </summary>
        public async Task<DataSync> RefreshData(string ido, string restPath)
        {
            return await CallAsync(new DataSync(ido), HttpMethod.Get, restPath);
        }

        /// <summary>
        /// Invokes an IDO method with its comma-separated, positional parameters. A cancelled
        /// call answers without parameters or message, which the sync reads as no response.
        /// </summary>
        public async Task<MethodResponse> MethodAsync(string ido, string method, string parms, CancellationTokenSource cancellation = null)
        {
            try
            {
                return await CallAsync(new MethodResponse(), HttpMethod.Get, $"json/method/{ido}/{method}/?parms={Uri.EscapeDataString(parms ?? "")}", null, null, cancellation?.Token ?? CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return new MethodResponse();
            }
        }

        /// <summary>
        /// Inserts (action "1") or updates (action "2") the item that json describes.
        /// </summary>
        public async Task<DataResponse> SaveAsync(string json, string ido, string action)
        {
            return await CallAsync(new DataResponse(), HttpMethod.Post, $"json/{ido}/{(action == "1" ? "additem" : "updateitem")}", json);
        }

        /// <summary>
        /// Deletes the items of the json array.
        /// </summary>
        public async Task<DataResponse> DeleteAsync(string json, string ido)
        {
            return await CallAsync(new DataResponse(), HttpMethod.Delete, $"json/{ido}/deleteitems", json);
        }

        /// <summary>
        /// Downloads the binary value of property in the row of ido with the given RowPointer.
        /// </summary>
        public async Task<DownloadFileResult> DownloadFileStream(string ido, string property, string rowPointer, CancellationTokenSource cancellation = null)
        {
            DownloadFileResult result = DownloadFileResultFactory.Create();
            try
            {
                var headers = new Dictionary<string, string>
                {
                    ["X-IdoName"] = ido,
                    ["X-Property"] = property,
                    ["X-RowPointer"] = rowPointer,
                };
                var (response, failure) = await SendAsync(HttpMethod.Get, "io/json/downloadfile", null, headers, cancellation?.Token ?? CancellationToken.None);
                if (failure != null)
                {
                    result.result = false;
                    result.error = (string)failure["Message"];
                    return result;
                }
                using (response)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        result.file = await response.Content.ReadAsByteArrayAsync();
                        return result;
                    }
                    result.result = false;
                    result.error = (string)Reply(await response.Content.ReadAsStringAsync())["Message"] ?? response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result.result = false;
                result.error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Sets Shared.online from whether the server answers, and returns it. A check less than
        /// a minute old stands unless force is set; callers reset Shared.lastOnlineCheck to
        /// force the next one. The meaning of the second argument is not visible from its one
        /// caller, and it changes nothing here.
        /// </summary>
        public async Task<bool> CheckNetwork(bool force = false, bool withoutConfig = false)
        {
            if (!force && DateTime.Now - Shared.lastOnlineCheck < OnlineCheckInterval)
            {
                return Shared.online;
            }
            bool reachable;
            try
            {
                // The configuration list needs no session, so any answer shows the server is up.
                using (var timeout = new CancellationTokenSource(ProbeTimeout))
                using (HttpResponseMessage response = await client.SendAsync(Request(HttpMethod.Get, Url("json/configurations"), null), timeout.Token))
                {
                    reachable = true;
                }
            }
            catch (Exception)
            {
                reachable = false;
            }
            Shared.lastOnlineCheck = DateTime.Now;
            Shared.online = reachable;
            return reachable;
        }

        /// <summary>
        /// Requests a security token for the configuration with this instance's credentials.
        /// MessageCode 0 with the Token; 602 when offline; otherwise the failure. With store set,
        /// the token becomes the session's.
        /// </summary>
        public async Task<MGToken> GetSecurityTokenAsync(string config, bool store)
        {
            LOCAL_Settings settings = Shared.LocalSettings;
            bool own = !string.IsNullOrEmpty(userName);
            MGToken token = await RequestTokenAsync(own ? userName : settings.gUserName, own ? password : settings.gPwd, settings.gServer, settings.gConfigGroup, config);
            if (store && token.MessageCode == 0)
            {
                settings.gToken = token.Token;
            }
            return token;
        }

        /// <summary>
        /// The configurations of the server, or with useLocal the stored copy of the list. When
        /// the server gives none (offline or failed), the stored copy too; never null.
        /// </summary>
        public async Task<List<LOCAL_mgConfigs>> GetConfigsAsync(bool useLocal)
        {
            if (!useLocal && await CheckNetwork())
            {
                string path = "json/configurations";
                if (!Shared.LocalSettings.gUseION && !string.IsNullOrEmpty(Shared.LocalSettings.gConfigGroup))
                {
                    path += "?configgroup=" + Uri.EscapeDataString(Shared.LocalSettings.gConfigGroup);
                }
                try
                {
                    using (HttpResponseMessage response = await client.SendAsync(Request(HttpMethod.Get, Url(path), Shared.LocalSettings.gToken)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return JsonConvert.DeserializeObject<List<string>>(await response.Content.ReadAsStringAsync())
                                .Select(config => new LOCAL_mgConfigs(config) { RowPointer = Guid.NewGuid().ToString() }).ToList();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "RestService.GetConfigsAsync", ex.Message);
                }
            }
            using (DatabaseIntegration<LOCAL_mgConfigs> cfgs = new DatabaseIntegration<LOCAL_mgConfigs>(true))
            {
                return await cfgs.GetRecordsAsync(null);
            }
        }

        /// <summary>
        /// Whether the server gives the user a token for the configuration.
        /// </summary>
        public async Task<bool> ValidateUser(string user, string pwd, string server, string configGroup, string config)
        {
            return (await RequestTokenAsync(user, pwd, server, configGroup, config)).MessageCode == 0;
        }

        /// <summary>
        /// The user name of the single sign-on account whose token the settings hold, from the
        /// ION API's user details; null when it can't be had.
        /// </summary>
        public async Task<string> GetMingleUser(LOCAL_Settings settings)
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(Request(HttpMethod.Get, $"{settings.gServer?.TrimEnd('/')}/{settings.gConfigGroup}/Mingle/SocialService.Svc/User/Detail", settings.gToken)))
                {
                    return (string)Reply(await response.Content.ReadAsStringAsync()).SelectToken("UserDetailList[0].UserName");
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RestService.GetMingleUser", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends a call and fills result from the JSON reply. A failed HTTP status without a
        /// MessageCode of its own gives the status as MessageCode.
        /// </summary>
        private async Task<T> CallAsync<T>(T result, HttpMethod method, string path, string json = null, Dictionary<string, string> headers = null, CancellationToken cancel = default(CancellationToken))
        {
            var (response, reply) = await SendAsync(method, path, json, headers, cancel);
            if (response != null)
            {
                using (response)
                {
                    reply = Reply(await response.Content.ReadAsStringAsync());
                    if (!response.IsSuccessStatusCode && (reply.Value<int?>("MessageCode") ?? 0) == 0)
                    {
                        reply["MessageCode"] = (int)response.StatusCode;
                        reply["Message"] = reply.Value<string>("Message") ?? response.ReasonPhrase;
                    }
                }
            }
            using (JsonReader reader = reply.CreateReader())
            {
                JsonSerializer.CreateDefault().Populate(reader, result);
            }
            return result;
        }

        /// <summary>
        /// Sends a request of the session, getting its token first when there is none. Either the
        /// server's response or, when the request was not answered, the failure to report.
        /// </summary>
        private async Task<(HttpResponseMessage, JObject)> SendAsync(HttpMethod method, string path, string json, Dictionary<string, string> headers, CancellationToken cancel)
        {
            if (!await CheckNetwork())
            {
                return (null, Failure(OfflineCode, AppResources.mSSSMSMENoNetworkConnectionAvailable));
            }
            JObject failure = await EnsureTokenAsync();
            if (failure != null)
            {
                return (null, failure);
            }
            HttpRequestMessage request = Request(method, Url(path), Shared.LocalSettings.gToken);
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            try
            {
                return (await client.SendAsync(request, cancel), null);
            }
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
                return (null, Offline());
            }
        }

        /// <summary>
        /// Gets the session a token when it has none: a security token for the configuration, or
        /// with single sign-on a renewed access token, also when the old one is about to expire.
        /// The failure when no token could be had.
        /// </summary>
        private async Task<JObject> EnsureTokenAsync()
        {
            LOCAL_Settings settings = Shared.LocalSettings;
            if (settings.gUseION)
            {
                if (string.IsNullOrEmpty(settings.gToken) || (OAuth.TokenExpire != DateTime.MinValue && DateTime.Now >= OAuth.TokenExpire))
                {
                    string token = await OAuth.RefreshTokenAsync();
                    if (token != null)
                    {
                        settings.gToken = token;
                    }
                }
                return null;
            }
            if (!string.IsNullOrEmpty(settings.gToken))
            {
                return null;
            }
            MGToken mgToken = await GetSecurityTokenAsync(settings.gConfig, true);
            return mgToken.MessageCode == 0 ? null : Failure(mgToken.MessageCode, mgToken.Message);
        }

        private async Task<MGToken> RequestTokenAsync(string user, string pwd, string server, string configGroup, string config)
        {
            if (!await CheckNetwork())
            {
                return new MGToken { MessageCode = OfflineCode, Message = AppResources.mSSSMSMENoNetworkConnectionAvailable };
            }
            try
            {
                HttpRequestMessage request = Request(HttpMethod.Get, Url("json/token/" + Uri.EscapeDataString(config ?? ""), server, configGroup), null);
                request.Headers.TryAddWithoutValidation("userid", user ?? "");
                request.Headers.TryAddWithoutValidation("password", pwd ?? "");
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    JObject reply = Reply(await response.Content.ReadAsStringAsync());
                    var token = new MGToken { Token = (string)reply["Token"], Message = (string)reply["Message"] };
                    if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(token.Token))
                    {
                        token.MessageCode = response.IsSuccessStatusCode ? 401 : (int)response.StatusCode;
                        token.Message = token.Message ?? response.ReasonPhrase;
                    }
                    return token;
                }
            }
            catch (Exception)
            {
                JObject offline = Offline();
                return new MGToken { MessageCode = OfflineCode, Message = (string)offline["Message"] };
            }
        }

        /// <summary>
        /// The service address of path: on the host gServer, or with single sign-on under the ION
        /// API base gServer and the tenant gConfigGroup.
        /// </summary>
        private static string Url(string path, string server = null, string configGroup = null)
        {
            LOCAL_Settings settings = Shared.LocalSettings;
            if (settings.gUseION)
            {
                return string.Format(Constants.IONAPIRestUrl, (server ?? settings.gServer)?.TrimEnd('/'), configGroup ?? settings.gConfigGroup, path);
            }
            return string.Format(Constants.SSLRestUrl, server ?? settings.gServer, path);
        }

        /// <summary>
        /// A request with the token in Authorization and, through the ION API, the configuration
        /// in X-Infor-MongooseConfig.
        /// </summary>
        private static HttpRequestMessage Request(HttpMethod method, string url, string token)
        {
            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation("Authorization", token);
            }
            if (Shared.LocalSettings.gUseION && !string.IsNullOrEmpty(Shared.LocalSettings.gConfig))
            {
                request.Headers.TryAddWithoutValidation("X-Infor-MongooseConfig", Shared.LocalSettings.gConfig);
            }
            return request;
        }

        /// <summary>
        /// The JSON object of a reply; an empty one when the reply is not a JSON object.
        /// </summary>
        private static JObject Reply(string body)
        {
            try
            {
                return JObject.Parse(body);
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        /// <summary>
        /// The server was not reached: the app is offline until the next check.
        /// </summary>
        private static JObject Offline()
        {
            Shared.lastOnlineCheck = DateTime.Now;
            Shared.online = false;
            return Failure(OfflineCode, AppResources.mSSSMSMENoNetworkConnectionAvailable);
        }

        private static JObject Failure(int code, string message)
        {
            return new JObject { ["MessageCode"] = code, ["Message"] = message };
        }
    }
}
