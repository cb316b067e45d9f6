/*
 * Converts between server entries and two kinds of link text. Make serializes one entry as export
 * JSON and base64url-encodes it after a fixed prefix. ParseLink reverses that for either accepted
 * prefix, and otherwise hands the text to Parse as a direct ralmelix+ws or ralmelix+wss URL. Parse
 * takes that URL apart by hand with TakeAfter, SplitHostPort, ParseQuery and Decode. ParseAll
 * tries the text as one export document and otherwise runs ParseLink on each line, so a pasted
 * list may mix shared and direct links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ralmelix.Core
{
    // Shareable server links: parse and build "{prefix}{base64url(export JSON)}",
    // and direct ralmelix+ws / ralmelix+wss server links.
    public static class CustomServerLink
    {
        private const string SchemePrefix = "ralmelix+";
        private const string LinkPrefix = "ralmelix://server#";
        private const string UniversalPrefix = "https://share.example/server#";

        // Keeps one bogus line from blowing up the decode.
        private const int MaxPayloadLength = 65536;

        /// <summary>
        /// Always uses LinkPrefix, never UniversalPrefix; ParseLink reads links built with either
        /// one.
        /// </summary>
        public static string Make(CustomServerEntry entry)
        {
            var payload = CustomServerExport.Serialize(new[] { entry }, 2, Newtonsoft.Json.Formatting.None);
            // Base64url: trailing '=' padding is removed and '+' and '/' become '-' and '_', so
            // the text fits in a URL fragment. ParseLink undoes exactly these steps.
            var section = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return LinkPrefix + section;
        }

        // A shared link carrying an encoded export document; otherwise a single
        // direct server link. Invalid entries are dropped.
        public static List<CustomServerEntry> ParseLink(string text)
        {
            string link = (text ?? string.Empty).Trim();
            // Matching ignores case and the first matching prefix wins; text with neither prefix
            // is parsed as a single direct server link.
            string prefix = new[] { LinkPrefix, UniversalPrefix }
                .FirstOrDefault(p => link.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            if (prefix == null)
            {
                var single = Parse(link);
                return single != null ? new List<CustomServerEntry> { single } : new List<CustomServerEntry>();
            }

            // Undoes Make's character swaps; any trailing '=' is trimmed, so a section ends the
            // same with or without padding.
            string encoded = link.Substring(prefix.Length).TrimEnd('=').Replace('-', '+').Replace('_', '/');
            // The length check runs before any base64 or JSON work, so an overlong line costs only
            // the trim and replace.
            if (encoded.Length > MaxPayloadLength)
                return new List<CustomServerEntry>();
            try
            {
                // Padding is rebuilt to a multiple of four: a 22-character section pads to
                // (22+3)/4*4 = 24 with two '='.
                byte[] bytes = Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '='));
                // A null from the export parser becomes an empty list, and entries whose server
                // fails IsValid are dropped one by one without rejecting the rest.
                return CustomServerExport.Parse(Encoding.UTF8.GetString(bytes))
                    ?.Where(e => e.Server.IsValid).ToList() ?? new List<CustomServerEntry>();
            }
            catch (FormatException)
            {
                return new List<CustomServerEntry>();
            }
        }

        public static CustomServerEntry Parse(string text)
        {
            string rest = (text ?? string.Empty).Trim();
            // The scheme is everything before the first "://" and is compared lowercased, so
            // "RALMELIX+WSS" is accepted; only ws and wss pass.
            int schemeEnd = rest.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0) return null;
            var scheme = rest.Substring(0, schemeEnd).ToLowerInvariant();
            if (!scheme.StartsWith(SchemePrefix, StringComparison.Ordinal))
                return null;
            var transport = scheme.Substring(SchemePrefix.Length);
            if (transport != "ws" && transport != "wss") return null;

            rest = rest.Substring(schemeEnd + 3);
            string name = TakeAfter(ref rest, '#');
            string query = TakeAfter(ref rest, '?');
            int slash = rest.IndexOf('/');
            string authority = slash < 0 ? rest : rest.Substring(0, slash);
            string path = slash < 0 ? string.Empty : rest.Substring(slash);

            string username = null, userPassword = null;
            // The last '@' is used, so an unescaped '@' stays in the credentials; only the first
            // ':' splits user from password. In the example the user is "user" and the password
            // decodes to "p+w".
            int at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                string userInfo = authority.Substring(0, at);
                authority = authority.Substring(at + 1);
                int colon = userInfo.IndexOf(':');
                username = Decode(colon < 0 ? userInfo : userInfo.Substring(0, colon));
                userPassword = colon < 0 ? null : Decode(userInfo.Substring(colon + 1));
            }

            // In the example the brackets are stripped, giving host "::1" and port 443; a missing
            // or out-of-range port rejects the link.
            if (!SplitHostPort(authority, out string host, out int port)) return null;

            var parameters = ParseQuery(query);
            parameters.TryGetValue("sni", out string sni);
            parameters.TryGetValue("country", out string country);

            // Only wss keeps the sni parameter as ServerName, and ws always gets an empty one. An
            // empty path becomes "/", a missing or empty name falls back to the host, and the
            // country is lowercased.
            var server = new CustomServer
            {
                Transport = transport,
                Host = host,
                Port = port,
                Path = string.IsNullOrEmpty(path) ? "/" : Decode(path),
                Username = username ?? string.Empty,
                ServerName = transport == "wss" ? (sni ?? string.Empty) : string.Empty,
                Country = (country ?? string.Empty).ToLowerInvariant(),
                Name = string.IsNullOrEmpty(name) ? host : Decode(name),
            };
            // Returns null when the built server fails its own validity check; the password
            // travels beside the server in the entry, not inside it.
            if (!server.IsValid) return null;
            return new CustomServerEntry(server, userPassword);
        }

        // A whole export document, else one link per line.
        public static List<CustomServerEntry> ParseAll(string text)
        {
            // The whole-document parse goes first, and the text is split into lines only when it
            // returns null. Both '\r' and '\n' act as separators, so CRLF leaves no empty pieces.
            // Each line may yield several entries or none.
            var direct = CustomServerExport.Parse(text ?? string.Empty);
            if (direct != null) return direct;
            return (text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(ParseLink)
                .ToList();
        }

        /// <summary>
        /// Splits at the first separator: text keeps what came before it and the rest is returned.
        /// The result is null when the separator is absent and "" when it is the last character;
        /// Parse treats both as no name.
        /// </summary>
        private static string TakeAfter(ref string text, char separator)
        {
            int index = text.IndexOf(separator);
            if (index < 0) return null;
            string after = text.Substring(index + 1);
            text = text.Substring(0, index);
            return after;
        }

        private static bool SplitHostPort(string authority, out string host, out int port)
        {
            host = null;
            port = 0;
            string portText;
            // The bracketed form needs "]:" right after the address; otherwise it fails, even when
            // a port is meant to be omitted.
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                int close = authority.IndexOf(']');
                if (close < 0 || close + 1 >= authority.Length || authority[close + 1] != ':')
                    return false;
                host = authority.Substring(1, close - 1);
                portText = authority.Substring(close + 2);
            }
            else
            {
                // The unbracketed form splits at the last ':'; no colon, or a colon at index 0,
                // means there is no port or no host.
                int colon = authority.LastIndexOf(':');
                if (colon <= 0) return false;
                host = authority.Substring(0, colon);
                portText = authority.Substring(colon + 1);
            }
            // The port must parse and lie in 1..65535, and the host must be non-empty, so "[]:80"
            // fails.
            return int.TryParse(portText, out port) && port > 0 && port <= 65535
                && host.Length > 0;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(query)) return result;
            foreach (var pair in query.Split('&'))
            {
                int equals = pair.IndexOf('=');
                string key = Decode(equals < 0 ? pair : pair.Substring(0, equals));
                // The first occurrence of a key wins; a bare key without '=' maps to "".
                if (!result.ContainsKey(key))
                    result[key] = equals < 0 ? string.Empty : Decode(pair.Substring(equals + 1));
            }
            return result;
        }

        // Decode is the immediate reverse of Uri.EscapeDataString, which %-encodes
        // '+' explicitly: form decoding would turn every '+' typed in a password
        // into a space.
        private static string Decode(string text)
        {
            // If unescaping throws, the raw text is kept instead of rejecting the whole link.
            try
            {
                return Uri.UnescapeDataString(text);
            }
            catch (UriFormatException)
            {
                return text;
            }
        }
    }
}
