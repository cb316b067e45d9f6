using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Ralmelix.Core
{
    public sealed class DnsAnswer
    {
        public static readonly DnsAnswer NoRecord =
            new DnsAnswer { Kind = DnsAnswerKind.NoRecord, Addresses = new string[0] };

        public static readonly DnsAnswer Unavailable =
            new DnsAnswer { Kind = DnsAnswerKind.Unavailable, Addresses = new string[0] };

        public DnsAnswerKind Kind { get; private set; }

        // Resolved only: validated 'answer' data in wire order.
        public IList<string> Addresses { get; private set; }

        // Resolved only: smallest positive 'TTL' across the accepted answers,
        // else null.
        public double? TtlSeconds { get; private set; }

        public static DnsAnswer Resolved(IList<string> addresses, double? ttlSeconds) =>
            new DnsAnswer { Kind = DnsAnswerKind.Resolved, Addresses = addresses, TtlSeconds = ttlSeconds };
    }

    // One concrete JSON-over-HTTPS provider. A failed request, a 401/403/429
    // or 5xx status, or a body that is not a JSON object is a temporary
    // outage, never 'no record'.
    public sealed class DohDnsProvider : IDnsProvider
    {
        public string Name { get; private set; }
        private readonly string endpoint;
        private readonly string acceptHeader;
        private readonly HttpClient client;

        public DohDnsProvider(string name, string endpoint, HttpClient client, string acceptHeader = null)
        {
            Name = name;
            this.endpoint = endpoint;
            this.client = client;
            this.acceptHeader = acceptHeader;
        }

        public async Task<DnsAnswer> ResolveAsync(string hostname)
        {
            var url = endpoint + "?name=" + Uri.EscapeDataString(hostname) + "&type=A";
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Ask for a fresh answer, never a cached copy.
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    if (!string.IsNullOrEmpty(acceptHeader))
                    {
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptHeader));
                    }

                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Classify((int)response.StatusCode, body);
                    }
                }
            }
            catch (Exception)
            {
                return Classify(null, null);
            }
        }

        // A body that is not a JSON object means the channel is not speaking
        // this protocol (a block page or a captive portal), so it resolves as
        // an outage, not a 'no record'.
        private static bool IsJsonObject(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }
            try
            {
                return JToken.Parse(body) is JObject;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static DnsAnswer Classify(int? statusCode, string body)
        {
            if (statusCode == null)
            {
                return DnsAnswer.Unavailable;
            }
            if (statusCode == 401 || statusCode == 403 || statusCode == 429 || statusCode >= 500)
            {
                return DnsAnswer.Unavailable;
            }
            if (statusCode < 200 || statusCode > 299)
            {
                return DnsAnswer.NoRecord;
            }
            if (!IsJsonObject(body))
            {
                return DnsAnswer.Unavailable;
            }
            return Parse(body);
        }

        // Per-answer validation: one odd answer never discards sibling
        // addresses, and a TTL is kept only when it is a positive integer.
        public static DnsAnswer Parse(string body)
        {
            JObject json;
            try
            {
                json = JObject.Parse(body);
            }
            catch (Exception)
            {
                return DnsAnswer.NoRecord;
            }

            var status = json["Status"];
            if (status == null || status.Type != JTokenType.Integer || status.Value<int>() != 0)
            {
                return DnsAnswer.NoRecord;
            }

            if (!(json["Answer"] is JArray answers))
            {
                return DnsAnswer.NoRecord;
            }

            var addresses = new List<string>();
            var ttls = new List<double>();
            foreach (var item in answers)
            {
                if (!(item is JObject answer))
                {
                    continue;
                }
                var type = answer["type"];
                if (type == null || type.Type != JTokenType.Integer || type.Value<int>() != 1)
                {
                    continue;
                }
                var data = answer["data"];
                if (data == null || data.Type != JTokenType.String)
                {
                    continue;
                }
                var address = ApiDns.ParseIPv4Literal(data.Value<string>());
                if (address == null || !ApiDns.IsUsableApiAddress(address))
                {
                    continue;
                }
                addresses.Add(address);

                var ttl = answer["TTL"];
                if (ttl != null && ttl.Type == JTokenType.Integer && ttl.Value<int>() > 0)
                {
                    ttls.Add(ttl.Value<int>());
                }
            }

            if (addresses.Count == 0)
            {
                return DnsAnswer.NoRecord;
            }
            return DnsAnswer.Resolved(addresses, ttls.Count > 0 ? (double?)Min(ttls) : null);
        }

        private static double Min(List<double> values)
        {
            var result = double.MaxValue;
            foreach (var v in values)
            {
                if (v < result)
                {
                    result = v;
                }
            }
            return result;
        }
    }

    public sealed class ResolvedRequest
    {
        public string Url { get; set; }
        public string HostHeader { get; set; }
    }
}
