namespace Ralmelix.Core
{
    /// <summary>
    /// Tracks consecutive status-poll failures so the GUI can show a transient
    /// "Reconnecting…" state while a live tunnel looks dead — without tearing the
    /// UI down on a single network/proxy glitch.
    ///
    /// A single transient failure must NOT flip the UI to "not connected". Only
    /// after this many consecutive failures do we surface the recovering state.
    /// </summary>
    public class StatusPollFailures
    {
        /// <summary>Consecutive failures required before the GUI shows "Reconnecting…".</summary>
        public const int Threshold = 3;

        /// <summary>
        /// Counts failures since the last Reset; only Reset brings it back to zero.
        /// </summary>
        private int consecutive;

        /// <summary>Call on a successful poll: the tunnel heartbeat is healthy again.</summary>
        public void Reset()
        {
            consecutive = 0;
        }

        /// <summary>
        /// Call on a failed/odd poll. Returns true once enough consecutive failures
        /// have accumulated to warrant showing "Reconnecting…". The counter keeps
        /// growing on further failures so a later recovery resets cleanly.
        /// </summary>
        public bool RecordFailure()
        {
            // With Threshold 3, successive failures return false, false, true, and then true for
            // every further failure until Reset is called.
            consecutive++;
            return consecutive >= Threshold;
        }
    }
}
