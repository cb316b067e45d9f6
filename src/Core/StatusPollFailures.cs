namespace Ralmelix.Core
{
    // Counts consecutive status poll failures; reports when the threshold is reached.
    public class StatusPollFailures
    {
        public const int Threshold = 3;

        private int consecutive;

        public void Reset()
        {
            consecutive = 0;
        }

        /// <summary>
        /// Returns true from the third consecutive failure onward until Reset is called.
        /// </summary>
        public bool RecordFailure()
        {
            consecutive++;
            return consecutive >= Threshold;
        }
    }
}
