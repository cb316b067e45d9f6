using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralmelix.Core
{
    /// <summary>
    /// The plain export document:
    /// {"format":"ralmelix-servers","version":N,"servers":[{server fields..., "password":"..."}]}.
    /// Version 1 (file export) keeps each server's id; version 2 (shared links) leaves it out, so
    /// an imported link is matched by endpoint and otherwise gets a new id.
    /// </summary>
    public static class CustomServerExport
    {
        public const string FormatName = "ralmelix-servers";

        public static string Serialize(IEnumerable<CustomServerEntry> entries, int version, Formatting formatting)
        {
            var servers = new JArray();
            foreach (var entry in entries)
            {
                var server = JObject.FromObject(entry.Server);
                if (version >= 2)
                    server.Remove("id");
                // The password is written only when there is one.
                if (!string.IsNullOrEmpty(entry.Password))
                    server["password"] = entry.Password;
                servers.Add(server);
            }
            var document = new JObject
            {
                ["format"] = FormatName,
                ["version"] = version,
                ["servers"] = servers,
            };
            return document.ToString(formatting);
        }

        /// <summary>
        /// Null unless the text is a JSON object of this format, version 1 or 2, with a "servers"
        /// array. Entries are returned as read; callers drop the invalid ones.
        /// </summary>
        public static List<CustomServerEntry>? Parse(string text)
        {
            try
            {
                if (JToken.Parse(text) is JObject json && (string?)json["format"] == FormatName &&
                    (int?)json["version"] is 1 or 2 && json["servers"] is JArray servers)
                {
                    return servers.OfType<JObject>()
                        .Select(s => new CustomServerEntry(s.ToObject<CustomServer>()!, (string?)s["password"]))
                        .ToList();
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException)
            {
                // Not an export document (or a malformed one): other readers may try the text.
            }
            return null;
        }
    }
}
