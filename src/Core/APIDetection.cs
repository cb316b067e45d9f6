using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;

namespace Ralmelix.Core
{
    public class APIDetection
    {
        private static string decryptionKey = "REPLACE_WITH_DECRYPTION_KEY";

        private static readonly TimeSpan CarrierHeaderTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan CarrierBodyTimeout = TimeSpan.FromSeconds(25);

        private static string plainTextUrl1 = "https://list.carrier.example/list.txt";
        private static string biliBiliUrl1 = "https://api.bilibili.com/x/space/notice?mid=1000000000000001&jsonp=jsonp";
        private static string biliBiliUrl2 = "https://api.bilibili.com/x/space/notice?mid=1000000000000002&jsonp=jsonp";
        private static string steamUrl1 = "https://steamcommunity.com/profiles/76561190000000001/?l=english";
        private static string jsdelivrUrl1 = "https://cdn.jsdelivr.net/gh/example-owner/example-list@main/list.txt";

        public static async Task<IList<string>> loadDomains1() { return await loadDomainsFromPlainTextUrl(plainTextUrl1); }
        public static async Task<IList<string>> loadDomains2() { return await loadDomainsFromBiliBili(biliBiliUrl1); }
        public static async Task<IList<string>> loadDomains3() { return await loadDomainsFromBiliBili(biliBiliUrl2); }
        public static async Task<IList<string>> loadDomains5() { return await loadDomainsFromSteam(steamUrl1); }
        public static async Task<IList<string>> loadDomains6() { return await loadDomainsFromPlainTextUrl(jsdelivrUrl1); }

        // One process-wide client for every carrier fetch.
        private static readonly Lazy<HttpClient> carrierClient = new Lazy<HttpClient>(
            () => new HttpClient
            {
                Timeout = CarrierHeaderTimeout,
                DefaultRequestHeaders = { { "User-Agent", UserAgent.Browser() } },
            });

        private static async Task<IList<string>> loadDomainsFromPlainTextUrl(string url)
        {
            var data = await loadString(url);
            return data == null ? null : decryptDomains(data);
        }

        private static async Task<IList<string>> loadDomainsFromBiliBili(string url)
        {
            var data = await loadString(url);
            if (data == null)
            {
                return null;
            }

            try
            {
                var encrypted = JObject.Parse(data)["data"];
                return encrypted != null && encrypted.Type == JTokenType.String
                    ? decryptDomains(encrypted.Value<string>())
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Warn("Carrier bilibili parse failed: " + ex.Message);
                return null;
            }
        }

        private static async Task<IList<string>> loadDomainsFromSteam(string url)
        {
            var html = await loadString(url);
            if (html == null)
            {
                return null;
            }

            var encrypted = extractSteamSummary(html);

            return encrypted == null ? null : decryptDomains(encrypted);
        }

        // Reads the "summary" field of the page's "g_rgProfileData" literal,
        // which is taken to end at the first "};". Null means the literal or
        // field is absent or empty.
        public static string extractSteamSummary(string html)
        {
            if (html == null)
            {
                return null;
            }

            const string marker = "g_rgProfileData = ";
            var markerIndex = html.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            var literal = html.Substring(markerIndex + marker.Length);
            var closeIndex = literal.IndexOf("};", StringComparison.Ordinal);
            if (closeIndex < 0)
            {
                return null;
            }

            try
            {
                var summary = JObject.Parse(literal.Substring(0, closeIndex) + "}")["summary"];
                if (summary == null || summary.Type != JTokenType.String)
                {
                    return null;
                }

                var value = summary.Value<string>();
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Strict UTF-8 first; bytes that are not valid UTF-8 fall back to ISO-8859-1.
        public static string DecodeBody(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            try
            {
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding("ISO-8859-1").GetString(data);
            }
        }

        private static async Task<string> loadString(string url)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

                    using (var response = await carrierClient.Value
                               .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                               .ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Warn("Carrier " + url + " answered " + ((int)response.StatusCode));
                            return null;
                        }

                        using (var bodyTimeout = new CancellationTokenSource(CarrierBodyTimeout))
                        {
                            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            using (var buffer = new MemoryStream())
                            {
                                await stream.CopyToAsync(buffer, 81920, bodyTimeout.Token).ConfigureAwait(false);
                                var data = DecodeBody(buffer.ToArray());
                                if (data == null)
                                {
                                    Logger.Warn("Carrier " + url + " body decoded as neither UTF-8 nor ISO-8859-1");
                                    return null;
                                }

                                return data;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Carrier " + url + " fetch failed: " + ex.Message);
                return null;
            }
        }

        private static IList<string> decryptDomains(string base64Data)
        {
            var decrypted = Cryptography.DecryptAES128ECB(base64Data, decryptionKey);
            return string.IsNullOrEmpty(decrypted) ? null : parseDomains(decrypted);
        }

        // Only lines that are absolute URIs are kept.
        private static IList<string> parseDomains(string data)
        {
            var domains = new List<string>();
            foreach (var line in data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var domain = line.Trim();
                if (domain.Length > 0 && Uri.TryCreate(domain, UriKind.Absolute, out var uri))
                {
                    domains.Add(domain);
                }
            }
            return domains;
        }
    }
}
