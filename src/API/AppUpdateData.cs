using Newtonsoft.Json;

namespace Ralmelix.API
{
    /// <summary>
    /// Update notice that comes with the account data: builds lower than ForBuildsLowerThan are offered an update.
    /// </summary>
    public class AppUpdateData
    {
        [JsonPropertyAttribute("for_builds_lower_then")]
        public int ForBuildsLowerThan { get; set; }
    }

    /// <summary>
    /// The application update offered by the update check.
    /// </summary>
    public class AppUpdateOffer
    {
        [JsonPropertyAttribute("title")]
        public string Title { get; set; }

        [JsonPropertyAttribute("text")]
        public string Text { get; set; }

        [JsonPropertyAttribute("url")]
        public string Url { get; set; }

        [JsonPropertyAttribute("version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// A data file (such as a geo database) that the update check offers for download.
    /// </summary>
    public class AppUpdateFile
    {
        [JsonPropertyAttribute("filename")]
        public string Filename { get; set; }

        [JsonPropertyAttribute("url")]
        public string Url { get; set; }

        [JsonPropertyAttribute("version")]
        public int Version { get; set; }
    }
}
