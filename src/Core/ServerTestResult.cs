using Newtonsoft.Json;

namespace Ralmelix.Core
{
    /// <summary>
    /// Result of a single client-to-backend reachability test.
    /// </summary>
    public class ServerTestResult
    {
        /// <summary>
        /// Sentinel reason for "the IPC server is not running, so reachability
        /// could not be measured." Distinct from a genuine network failure.
        /// </summary>
        public const string ServiceUnavailable = "service_unavailable";

        [JsonProperty("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// Nullable, so a result can report no timing at all.
        /// </summary>
        [JsonProperty("ms")]
        public long? Milliseconds { get; set; }

        /// <summary>
        /// Holds the failure reason. ServiceUnavailable marks the case where no test could run.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }

        public ServerTestResult() { }
    }
}
