using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ralmelix.Core;

namespace Ralmelix.API
{
    /// <summary>
    /// The backend client: JSON over HTTP against the base URLs of SetAPIBaseUrls (routes: see the README). A base
    /// URL whose host can't be reached is passed over for the next one, and the one that answered is asked first
    /// from then on. A reply with success false raises ApiException with the backend's code. When no base URL
    /// answers, the account calls throw HttpRequestException (their callers report a connection error), while
    /// Connect, GetNodeList, GetAppUpdateWithFiles and GetAppConfig give null.
    ///
    /// Host names go through ApiDns.Shared: a resolved address is asked with the original Host header, stepped on
    /// (AdvanceUrl) when unreachable, re-resolved (InvalidateUrl) when it answers as something else than the API,
    /// and confirmed when it serves; a host the platform resolver can't reach is resolved through ApiDns once.
    /// </summary>
    public static class APIServer
    {
        public enum UrlKind
        {
            ClientPortal,
            Affiliate
        }

        static readonly HttpClient client = new HttpClient(
            new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) }) { Timeout = TimeSpan.FromSeconds(20) };
        static string appVersion = "";
        static string appBuild = "";
        static IList<string> baseUrls = new List<string>();
        static int current;
        static bool watchingNetwork;

        /// <summary>
        /// The version and build sent with every request (X-App-Version, X-App-Build).
        /// </summary>
        public static void Init(string version, string build)
        {
            appVersion = version;
            appBuild = build;
            if (watchingNetwork)
                return;
            watchingNetwork = true;
            NetworkChange.NetworkAddressChanged += (sender, e) => ApiDns.Shared.NetworkChanged();
        }

        public static void SetAPIBaseUrls(IList<string> urls)
        {
            baseUrls = urls.ToList();
            current = 0;
        }

        /// <summary>
        /// Asks one base URL for the config; null when it does not serve it.
        /// </summary>
        public static async Task<AppConfig?> GetAppConfig(string baseUrl)
        {
            var reply = await CallBase(baseUrl, HttpMethod.Get, "/config", null, null);
            return reply != null && (bool)reply.Value.Json["success"]! ? reply.Value.Json["data"]?.ToObject<AppConfig>() : null;
        }

        /// <summary>
        /// ApiDns's Prove: asks the config route of <paramref name="serviceUrl"/> at one address, with the original Host header.
        /// </summary>
        public static async Task<bool> ProbeConfigAtAddress(string serviceUrl, string ipv4)
        {
            var target = ApiDns.ApplyResolvedAddress(serviceUrl, ipv4);
            if (target == null)
                return false;
            try
            {
                var reply = await Send(target, HttpMethod.Get, "/config", null, null);
                return reply != null && (bool)reply.Value.Json["success"]! && reply.Value.Json["data"] is JObject;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<AccountMethodData?> GetAccountData(string token) => await Call<AccountMethodData>(HttpMethod.Get, "/account", token);

        public static async Task<LoginMethodData?> Login(string email, string password) =>
            await Call<LoginMethodData>(HttpMethod.Post, "/login", null, new { email, password });

        public static async Task<LoginWithTokenMethodData?> LoginWithToken(string token) =>
            await Call<LoginWithTokenMethodData>(HttpMethod.Post, "/login-tokens/login", null, new { token });

        public static async Task<GenerateLoginTokenMethodData?> GenerateLoginToken() =>
            (await Call<ApiResponse<GenerateLoginTokenMethodData>>(HttpMethod.Post, "/login-tokens", null, new { })).Data;

        public static async Task<bool> SendRegistrationCode(string email) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/register/code", null, new { email })).Success;

        public static async Task<bool> SendPasswordResetCode(string email) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/password/code", null, new { email })).Success;

        public static async Task<CreateMethodData?> Register(string deviceUid, string email, string password, string code) =>
            await Call<CreateMethodData>(HttpMethod.Post, "/register", null, new { device_uid = deviceUid, email, password, code });

        public static async Task<bool> ChangePassword(string email, string code, string password) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/password/reset", null, new { email, code, password })).Success;

        public static async Task<bool> ChangeMyPassword(string token, string password) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/account/password", token, new { password })).Success;

        public static async Task<bool> BindAccountEmail(string token, string email, string code) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/account/email", token, new { email, code })).Success;

        public static async Task<bool> BindReferralCode(string token, string code) =>
            (await Call<ApiResponse>(HttpMethod.Post, "/account/referrer", token, new { code })).Success;

        public static async Task<BindReferrerScreenConfigData?> GetBindReferrerScreenConfig() =>
            (await Call<ApiResponse<BindReferrerScreenConfigData>>(HttpMethod.Get, "/referrer-screen", null)).Data;

        public static async Task<PaymentData?> Purchase(string token, PaymentPlan plan, PaymentMethod method) =>
            (await Call<ApiResponse<PaymentData>>(HttpMethod.Post, "/purchase", token, new { plan = plan.UID, method = method.UID })).Data;

        public static async Task<IList<PaymentPlan>> GetPaymentPlans() =>
            (await Call<ApiResponse<IList<PaymentPlan>>>(HttpMethod.Get, "/payment/plans", null)).Data;

        public static async Task<IList<PaymentMethod>> GetPaymentMethods(string token) =>
            (await Call<ApiResponse<IList<PaymentMethod>>>(HttpMethod.Get, "/payment/methods", token)).Data;

        public static async Task<string> GenerateUrl(string token, UrlKind kind) =>
            (await Call<GenerateUrlMethodData>(HttpMethod.Post, "/url", token,
                new { kind = kind == UrlKind.Affiliate ? "affiliate" : "client_portal" })).Url;

        public static Task<ConnectMethodData?> Connect(string token, string deviceUid, string deviceName, string nodeIDName, bool enhanced) =>
            OrNull(Call<ConnectMethodData>(HttpMethod.Post, "/connect", token,
                new { device_uid = deviceUid, device_name = deviceName, node = nodeIDName, enhanced }));

        public static Task<NodeListMethodData?> GetNodeList(string token) =>
            OrNull(Call<NodeListMethodData>(HttpMethod.Get, "/nodes", token));

        public static Task<AppUpdatesWithFilesMethodData?> GetAppUpdateWithFiles(string? token) =>
            OrNull(Call<AppUpdatesWithFilesMethodData>(HttpMethod.Get, "/updates", token));

        static async Task<T?> OrNull<T>(Task<T> call) where T : class
        {
            try
            {
                return await call;
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>
        /// The reply of the first base URL that answers, starting at the one that answered last. Throws ApiException
        /// for a reply with success false, HttpRequestException when no base URL answers.
        /// </summary>
        static async Task<T> Call<T>(HttpMethod method, string route, string? token, object? body = null)
        {
            var urls = baseUrls;
            var start = current;
            for (var i = 0; i < urls.Count; i++)
            {
                var index = (start + i) % urls.Count;
                var reply = await CallBase(urls[index], method, route, token, body);
                if (reply == null)
                    continue;
                current = index;
                var json = reply.Value.Json;
                if (!(bool)json["success"]!)
                    throw new ApiException(reply.Value.Status, (string?)json["code"]!, (string?)json["message"]!);
                return json.ToObject<T>()!;
            }
            throw new HttpRequestException("No API server could be reached for " + route);
        }

        /// <summary>
        /// One base URL, through ApiDns. Null when its host can't be reached or does not answer as the API.
        /// </summary>
        static async Task<(HttpStatusCode Status, JObject Json)?> CallBase(string baseUrl, HttpMethod method, string route, string? token, object? body)
        {
            var dns = ApiDns.Shared;
            var resolvedOnce = false;
            while (true)
            {
                var target = dns.ApplyResolvedAddress(baseUrl);
                (HttpStatusCode Status, JObject Json)? reply;
                try
                {
                    reply = await Send(target, method, route, token, body);
                }
                catch (Exception ex)
                {
                    Logger.Warn("API " + baseUrl + route + " unreachable: " + ex.Message);
                    // A resolved address steps to the next one; AdvanceUrl re-resolves the host when none is left.
                    if (target.HostHeader != null)
                    {
                        if (dns.AdvanceUrl(baseUrl))
                            continue;
                        return null;
                    }
                    // The platform resolver's answer failed: ask ApiDns once (never for an address literal or localhost).
                    if (!resolvedOnce && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
                        && uri.HostNameType == UriHostNameType.Dns && !uri.IsLoopback)
                    {
                        resolvedOnce = true;
                        if (await dns.ResolveUrlAsync(baseUrl) != null)
                            continue;
                    }
                    return null;
                }
                if (target.HostHeader == null)
                    return reply;
                if (reply == null)
                    dns.InvalidateUrl(baseUrl);
                else
                    dns.Confirm(target.HostHeader);
                return reply;
            }
        }

        /// <summary>
        /// Null when the answer is not an API reply (no JSON object with a boolean "success").
        /// </summary>
        static async Task<(HttpStatusCode Status, JObject Json)?> Send(ResolvedRequest target, HttpMethod method, string route, string? token, object? body)
        {
            using (var request = new HttpRequestMessage(method, target.Url.TrimEnd('/') + route))
            {
                if (target.HostHeader != null)
                    request.Headers.Host = target.HostHeader;
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Add("X-App-Version", appVersion);
                request.Headers.Add("X-App-Build", appBuild);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try
                    {
                        var json = JObject.Parse(text);
                        if (json["success"]?.Type == JTokenType.Boolean)
                            return (response.StatusCode, json);
                    }
                    catch (JsonException)
                    {
                    }
                    Logger.Warn("API " + target.Url + route + " answered " + (int)response.StatusCode + " without an API reply");
                    return null;
                }
            }
        }
    }
}
