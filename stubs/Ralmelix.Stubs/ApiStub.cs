// Stand-in for the VPN backend API (sign-in, node list, connect, billing, updates) - NOT the real service. It runs
// on 127.0.0.1 for runs and tests on this machine and keeps everything in memory. It sends no mail (verification
// codes are printed on the console), takes no money (an account stays unpaid until a test calls MarkPaid; Connect
// for an unpaid account answers as for an expired trial) and carries no traffic (Connect points at 127.0.0.1).
// Its routes are listed in the README; the nodes come from nodes.json.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Ralmelix.Stubs;

public sealed class ApiStub : IDisposable
{
    sealed class Account
    {
        public string Uid = "", Email = "", Password = "", ReferralCode = "";
        public string? Referrer;
        public DateTime Created;
        public DateTime? PaidUntil;
    }

    sealed class Code
    {
        public string Value = "";
        public DateTime Sent;
    }

    sealed class LoginToken
    {
        public DateTime Expires;
        public Account? ActivatedBy;
        public bool Used;
    }

    sealed class ApiError(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    static readonly TimeSpan CodeResendDelay = TimeSpan.FromSeconds(30);
    static readonly TimeSpan LoginTokenLifetime = TimeSpan.FromMinutes(5);
    static readonly TimeSpan BindReferrerPeriod = TimeSpan.FromDays(7);

    static readonly JArray Plans = JArray.FromObject(new[]
    {
        new { uid = "plan-month", idname = "month", name = "1 month", total_price = 9.99, price_per_day = 0.33, period = "month" },
        new { uid = "plan-quarter", idname = "quarter", name = "3 months", total_price = 24.99, price_per_day = 0.28, period = "quarter" },
        new { uid = "plan-year", idname = "year", name = "12 months", total_price = 79.99, price_per_day = 0.22, period = "year" },
    });

    static readonly JArray Methods = JArray.FromObject(new[]
    {
        new { uid = "method-card", provider = "stand-in", idname = "card", name = "Credit card", image_url = "card.png" },
        new { uid = "method-paypal", provider = "stand-in", idname = "paypal", name = "PayPal", image_url = "paypal.png" },
        new { uid = "method-alipay", provider = "stand-in", idname = "alipay", name = "Alipay", image_url = "alipay.png" },
        new { uid = "method-usdt", provider = "stand-in", idname = "usdt", name = "USDT", image_url = "usdt.png" },
    });

    static readonly HashSet<string> SignedInRoutes = new()
    {
        "GET /account", "POST /account/password", "POST /account/email", "POST /account/referrer",
        "GET /payment/methods", "POST /purchase", "POST /url", "POST /connect"
    };

    readonly HttpListener listener = new();
    readonly string country;
    readonly JArray nodes;
    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> sessions = new();
    readonly Dictionary<string, Code> codes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, LoginToken> loginTokens = new();
    readonly Dictionary<string, string> orders = new();
    TimeSpan clockOffset;

    public string BaseUrl { get; }

    /// <summary>
    /// Clients whose X-App-Build is lower are offered an update; 0 offers none.
    /// </summary>
    public int LatestBuild { get; set; }

    public ApiStub(int port, string country)
    {
        this.country = country;
        nodes = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nodes.json")));
        BaseUrl = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(BaseUrl + "/");
        // Also answers requests that carry the Host header "localhost" (as ApiDns's rewritten requests do).
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(Listen);
        Console.WriteLine($"[api] API stand-in on {BaseUrl}/ (country {country}); verification codes are printed here");
    }

    /// <summary>
    /// What a completed payment does: the account is paid for 30 days from now.
    /// </summary>
    public void MarkPaid(string email)
    {
        lock (gate)
            accounts[email].PaidUntil = Now + TimeSpan.FromDays(30);
    }

    /// <summary>
    /// The last verification code sent to the e-mail, as printed on the console.
    /// </summary>
    public string? LastCodeSentTo(string email)
    {
        lock (gate)
            return codes.Where(c => c.Key.EndsWith(":" + email, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Value.Sent).Select(c => c.Value.Value).LastOrDefault();
    }

    /// <summary>
    /// Moves the stand-in's clock on, so codes, QR tokens and the referrer period expire.
    /// </summary>
    public void AdvanceClock(TimeSpan by)
    {
        lock (gate)
            clockOffset += by;
    }

    public async Task RunUntilCancelled()
    {
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            stopped.TrySetResult();
        };
        Console.WriteLine("[api] Ctrl+C stops it");
        await stopped.Task;
    }

    public void Dispose()
    {
        listener.Close();
    }

    DateTime Now => DateTime.UtcNow + clockOffset;

    async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        try
        {
            if (request.HttpMethod == "GET" && (path == "/files/geo.mmdb" || path == "/files/geo-all.mmdb"))
            {
                Write(context.Response, 200, "application/octet-stream", new byte[1024]);
                return;
            }
            if (request.HttpMethod == "GET" && path.StartsWith("/page/"))
            {
                string text;
                lock (gate)
                    text = orders.TryGetValue(path.Substring("/page/".Length), out var order) ? order : "Stand-in page " + request.Url.PathAndQuery;
                var html = "<html><body><h1>API stand-in</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
                Write(context.Response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
                return;
            }
            JObject body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                body = text.Length == 0 ? new JObject() : JObject.Parse(text);
            }
            JObject reply;
            lock (gate)
                reply = Route(request.HttpMethod + " " + path, request, body);
            reply["success"] = true;
            Write(context.Response, 200, "application/json", Encoding.UTF8.GetBytes(reply.ToString()));
        }
        catch (Exception ex)
        {
            var error = ex as ApiError ?? (ex is Newtonsoft.Json.JsonException
                ? new ApiError(400, "BadParameters", "The body is not a JSON object")
                : new ApiError(500, "InternalError", ex.Message));
            var reply = new JObject { ["success"] = false, ["code"] = error.Code, ["message"] = error.Message };
            Write(context.Response, error.Status, "application/json", Encoding.UTF8.GetBytes(reply.ToString()));
        }
    }

    static void Write(HttpListenerResponse response, int status, string contentType, byte[] data)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data);
        response.Close();
    }

    JObject Route(string route, HttpListenerRequest request, JObject body)
    {
        switch (route)
        {
            case "GET /config":
                return Data(new JObject { ["user_country_iso_code"] = country });

            case "POST /register/code":
            {
                var email = Email(body);
                if (accounts.ContainsKey(email))
                    throw new ApiError(409, "EmailAlreadyTaken", "This e-mail belongs to an account already");
                SendCode("register", email);
                return new JObject();
            }

            case "POST /password/code":
            {
                var email = Email(body);
                if (!accounts.ContainsKey(email))
                    throw new ApiError(404, "EmailNotFound", "No account has this e-mail");
                SendCode("reset", email);
                return new JObject();
            }

            case "POST /register":
            {
                var email = Email(body);
                if (accounts.ContainsKey(email))
                    throw new ApiError(409, "EmailAlreadyTaken", "This e-mail belongs to an account already");
                var password = Password(body);
                TakeCode("register", email, Str(body, "code"));
                var account = new Account
                {
                    Uid = Guid.NewGuid().ToString(), Email = email, Password = password, Created = Now,
                    ReferralCode = RandomText("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6)
                };
                accounts[email] = account;
                Console.WriteLine($"[api] registered {email} (device {Str(body, "device_uid")}), referral code {account.ReferralCode}");
                return new JObject { ["auth"] = Issue(account, "access_token", "refresh_token") };
            }

            case "POST /login":
            {
                if (!accounts.TryGetValue(Str(body, "email"), out var account) || account.Password != Str(body, "password"))
                    throw new ApiError(401, "InvalidCredentials", "Wrong e-mail or password");
                return new JObject { ["auth"] = Issue(account, "access_token", "refresh_token") };
            }

            case "POST /login-tokens":
            {
                var token = RandomText("0123456789abcdef", 32);
                var expires = Now + LoginTokenLifetime;
                loginTokens[token] = new LoginToken { Expires = expires };
                Console.WriteLine($"[api] QR login token {token}; to sign it in as an account: curl -X POST {BaseUrl}/login-tokens/activate " +
                                  $"-d '{{\"token\":\"{token}\",\"email\":\"<e-mail>\"}}'");
                return Data(new JObject
                {
                    ["token"] = token,
                    ["qr_code"] = "ralmelix-login:" + token,
                    ["expire_date"] = new DateTimeOffset(expires).ToUnixTimeSeconds()
                });
            }

            case "POST /login-tokens/activate":
            {
                var token = LiveLoginToken(Str(body, "token"));
                if (!accounts.TryGetValue(Str(body, "email"), out var account))
                    throw new ApiError(404, "EmailNotFound", "No account has this e-mail");
                token.ActivatedBy = account;
                Console.WriteLine($"[api] QR login token activated for {account.Email}");
                return new JObject();
            }

            case "POST /login-tokens/login":
            {
                var token = LiveLoginToken(Str(body, "token"));
                if (token.ActivatedBy == null)
                    throw new ApiError(400, "TokenNotActivated", "The QR code has not been scanned yet");
                token.Used = true;
                return new JObject { ["auth"] = Issue(token.ActivatedBy, "accessToken", "refreshToken") };
            }

            case "POST /password/reset":
            {
                var email = Email(body);
                var password = Password(body);
                TakeCode("reset", email, Str(body, "code"));
                accounts[email].Password = password;
                return new JObject();
            }

            case "GET /referrer-screen":
                return Data(new JObject { ["referral_code_hint"] = "The 6-character referral code of the friend who invited you" });

            case "GET /nodes":
                return new JObject { ["nodes"] = nodes };

            case "GET /payment/plans":
                return Data(Plans);

            case "GET /updates":
            {
                int.TryParse(request.Headers["X-App-Build"], out var build);
                var files = new JArray(
                    new JObject { ["filename"] = "geo.mmdb", ["url"] = BaseUrl + "/files/geo.mmdb", ["version"] = 1 },
                    new JObject { ["filename"] = "geo-all.mmdb", ["url"] = BaseUrl + "/files/geo-all.mmdb", ["version"] = 1 });
                var app = build < LatestBuild
                    ? new JObject
                    {
                        ["title"] = "Update available", ["text"] = $"Build {LatestBuild} is out (you have build {build}).",
                        ["url"] = BaseUrl + "/page/download", ["version"] = "build " + LatestBuild
                    }
                    : null;
                return new JObject { ["app"] = app, ["files"] = files };
            }
        }

        // The routes below need a signed-in account.
        var auth = request.Headers["Authorization"] ?? "";
        Account? me = null;
        if (auth.StartsWith("Bearer "))
            sessions.TryGetValue(auth.Substring(7), out me);
        if (me == null)
            throw SignedInRoutes.Contains(route) ? new ApiError(401, "Unauthorized", "Sign in first") : new ApiError(404, "NotFound", "No route " + route);
        switch (route)
        {
            case "GET /account":
                return new JObject { ["account"] = AccountJson(me), ["appUpdateData"] = new JObject { ["for_builds_lower_then"] = LatestBuild } };

            case "POST /account/password":
                me.Password = Password(body);
                return new JObject();

            case "POST /account/email":
            {
                var email = Email(body);
                if (accounts.TryGetValue(email, out var owner) && owner != me)
                    throw new ApiError(409, "EmailAlreadyTaken", "This e-mail belongs to an account already");
                TakeCode("register", email, Str(body, "code"));
                accounts.Remove(me.Email);
                me.Email = email;
                accounts[email] = me;
                return new JObject();
            }

            case "POST /account/referrer":
            {
                var code = Str(body, "code").ToUpperInvariant();
                if (code.Length != 6 || !code.All(char.IsAsciiLetterOrDigit))
                    throw new ApiError(400, "BadParameters", "A referral code has 6 letters or digits");
                if (me.Referrer != null)
                    throw new ApiError(400, "ReferrerAlreadyBinded", "A referrer is bound already");
                if (Now - me.Created > BindReferrerPeriod)
                    throw new ApiError(400, "BindPeriodExpired", "A referrer can be bound only in the first 7 days");
                if (code == me.ReferralCode)
                    throw new ApiError(400, "CantBindToOwnReferralCode", "This is your own referral code");
                if (!accounts.Values.Any(a => a.ReferralCode == code))
                    throw new ApiError(400, "InvalidReferralCode", "No account has this referral code");
                me.Referrer = code;
                return new JObject();
            }

            case "GET /payment/methods":
                return Data(Methods);

            case "POST /purchase":
            {
                var plan = Plans.FirstOrDefault(p => (string?)p["uid"] == Str(body, "plan"));
                var method = Methods.FirstOrDefault(m => (string?)m["uid"] == Str(body, "method"));
                if (plan == null || method == null)
                    throw new ApiError(400, "BadParameters", "Unknown plan or payment method");
                var order = "order-" + RandomText("0123456789", 8);
                var info = $"{plan["name"]} for {me.Email}, {plan["total_price"]} by {method["name"]}";
                orders["pay/" + order] = $"Payment page of order {order}: {info}. The stand-in takes no payment.";
                Console.WriteLine($"[api] purchase {order}: {info}");
                return Data(new JObject { ["paymentUrl"] = BaseUrl + "/page/pay/" + order, ["orderUid"] = order, ["orderInfo"] = info });
            }

            case "POST /url":
            {
                var kind = Str(body, "kind");
                if (kind != "client_portal" && kind != "affiliate")
                    throw new ApiError(400, "BadParameters", "Unknown URL kind");
                return new JObject { ["url"] = $"{BaseUrl}/page/{kind}?account={me.Uid}" };
            }

            case "POST /connect":
            {
                var node = nodes.FirstOrDefault(n => (string?)n["idname"] == Str(body, "node")) as JObject
                           ?? throw new ApiError(400, "NodeNotFound", "Unknown node");
                var reply = new JObject { ["auth"] = Issue(me, "access_token", "refresh_token"), ["account"] = AccountJson(me) };
                if (!(me.PaidUntil > Now))
                {
                    // The free trial (FREE nodes) is over at once; PRO nodes ask for a subscription.
                    if ((string?)node["type"] == "FREE")
                        throw new ApiError(403, "FreeTrialHasExpired", "Your free trial has expired");
                    reply["action"] = "subscribe";
                    reply["dialog"] = new JObject { ["title"] = "Subscription needed", ["text"] = "Subscribe to use " + node["name"], ["action"] = "Subscribe" };
                    return reply;
                }
                var server = (JObject)node.DeepClone();
                server["transport"] = "WS";
                server["protocol"] = "SOCKS5";
                server["host"] = "127.0.0.1";
                server["port"] = new Uri(BaseUrl).Port;
                server["path"] = "/tunnel/" + node["idname"];
                reply["action"] = "connect";
                reply["server_node"] = server;
                reply["proxy_token"] = RandomText("0123456789abcdef", 32);
                Console.WriteLine($"[api] connect {me.Email} to {node["idname"]} (device {Str(body, "device_name")}, enhanced {body["enhanced"]})");
                return reply;
            }
        }
        throw new ApiError(404, "NotFound", "No route " + route);
    }

    static JObject Data(JToken data) => new JObject { ["data"] = data };

    static string Str(JObject body, string name) => ((string?)body[name] ?? "").Trim();

    static string Email(JObject body)
    {
        var email = Str(body, "email").ToLowerInvariant();
        if (email.IndexOf('@') < 1 || email.EndsWith("@"))
            throw new ApiError(400, "BadParameters", "Not an e-mail address");
        return email;
    }

    static string Password(JObject body)
    {
        var password = (string?)body["password"] ?? "";
        if (password.Length < 6)
            throw new ApiError(400, "BadParameters", "A password has at least 6 characters");
        return password;
    }

    static string RandomText(string alphabet, int length) =>
        new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());

    void SendCode(string purpose, string email)
    {
        if (codes.TryGetValue(purpose + ":" + email, out var last) && Now - last.Sent < CodeResendDelay)
            throw new ApiError(429, "TooManyRequests", "Wait a moment before asking for another code");
        var code = new Code { Value = RandomText("0123456789", 4), Sent = Now };
        codes[purpose + ":" + email] = code;
        Console.WriteLine($"[api] {purpose} code for {email}: {code.Value} (valid {CodeLifetime.TotalMinutes} minutes)");
    }

    void TakeCode(string purpose, string email, string value)
    {
        if (!codes.TryGetValue(purpose + ":" + email, out var code) || code.Value != value)
            throw new ApiError(400, "InvalidVerificationCode", "Wrong verification code");
        if (Now - code.Sent > CodeLifetime)
            throw new ApiError(400, "InvalidVerificationCode", "The verification code has expired");
        codes.Remove(purpose + ":" + email);
    }

    LoginToken LiveLoginToken(string value)
    {
        if (!loginTokens.TryGetValue(value, out var token) || token.Used)
            throw new ApiError(400, "InvalidToken", "Unknown QR login token");
        if (Now > token.Expires)
            throw new ApiError(400, "TokenHasExpired", "The QR code has expired");
        return token;
    }

    JObject Issue(Account account, string accessName, string refreshName)
    {
        var access = RandomText("0123456789abcdef", 40);
        sessions[access] = account;
        return new JObject { [accessName] = access, [refreshName] = RandomText("0123456789abcdef", 40) };
    }

    JObject AccountJson(Account account)
    {
        var paid = account.PaidUntil > Now;
        return new JObject
        {
            ["uid"] = account.Uid,
            ["email"] = account.Email,
            ["type"] = paid ? "PRO" : "FREE",
            // Unpaid: the trial ended when the account was made. Local time with its offset, as the app compares it.
            ["expiration_date"] = new DateTimeOffset(paid ? account.PaidUntil!.Value : account.Created).ToLocalTime(),
            ["referral_code"] = account.ReferralCode,
            ["canBindReferrer"] = account.Referrer == null && Now - account.Created <= BindReferrerPeriod,
            ["shareAppUrl"] = $"{BaseUrl}/page/invite?code={account.ReferralCode}",
            ["shareAppText"] = "Try Ralmelix with my referral code " + account.ReferralCode
        };
    }
}
