/*
 * Keeps the client's view of a tunnel connection in step with a local service by polling its
 * status once a second on a timer, and by applying the responses of explicit start and stop
 * requests. Every path funnels into UpdateConnectionStatus, which stores the state, start date,
 * node name and fallback flag and raises ConnectionStatusChanged on the main thread. Failed polls
 * are counted, and the state is forced to Disconnected only when the failure counter reports true.
 * Reset clears stored state, halts polling and then asks the service to stop.
 */
using System;
using System.Timers;
using System.Threading.Tasks;

namespace Ralmelix.Core
{
    public delegate void ConnectionStatusChanged(ConnectionState status, DateTime? startDate, string nodeIDName);

    public class ConnectionManager
    {
        const int ConnectionStatusCheckIntervalInSeconds = 1;

        Timer ConnectionStatusCheckTimer = new Timer();
        private string nodeIDName = string.Empty;
        private readonly StatusPollFailures statusPollFailures = new StatusPollFailures();

        public LocalServiceManager LocalServiceManager { get; private set; }

        public ConnectionManager(string serviceName, string serviceFileName, int defaultLocalServicePort, string localServiceDiscoveryRegistryPath)
        {
            LocalServiceManager = new LocalServiceManager(serviceName, serviceFileName, defaultLocalServicePort, localServiceDiscoveryRegistryPath);

            // One second times 1000 gives a 1000 ms interval.
            ConnectionStatusCheckTimer.Interval = ConnectionStatusCheckIntervalInSeconds * 1000;
            ConnectionStatusCheckTimer.Elapsed += ConnectionStatusCheckTimer_Elapsed;
        }

        /// <summary>
        /// Applies a status update from polling or a direct start/stop response.
        /// </summary>
        private void UpdateConnectionStatus(ConnectionState newState, DateTime? newStartDate, string newNodeIDName, bool outboundAdapterFallback = false)
        {
            // The state change is logged only when the state differs, but the fields are
            // overwritten and the event fires on every call, so a successful poll raises it once
            // per tick.
            var oldState = connectionState;
            if(newState != oldState)
            {
                var nodeSuffix = string.IsNullOrEmpty(newNodeIDName) ? "" : " node=" + newNodeIDName;
                Logger.Info(string.Format("Connection state: {0} -> {1}{2}", oldState, newState, nodeSuffix));
            }
            connectionState = newState;
            connectionStartDate = newStartDate;
            nodeIDName = newNodeIDName;
            OutboundAdapterFallback = outboundAdapterFallback;
            VPNApp.InvokeOnMainThread(() => ConnectionStatusChanged?.Invoke(newState, newStartDate, newNodeIDName));
        }

        private void ConnectionStatusCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The returned task is not awaited, so the timer thread continues without waiting for
            // the poll to finish.
            CheckConnectionStatus();
        }

        /// <summary>
        /// Lets a tick return at once while an earlier poll is still awaiting the service, so polls
        /// do not overlap.
        /// </summary>
        bool isCheckingConnectionStatus = false;

        async Task CheckConnectionStatus()
        {
            if (isCheckingConnectionStatus) return;
            isCheckingConnectionStatus = true;

            // A successful poll returns from inside the try, and the finally clears the flag
            // first. A null result or an exception falls through to the failure count below.
            try
            {
                var res = await LocalServiceManager.GetConnectionStatus();
                if (res != null)
                {
                    statusPollFailures.Reset();
                    UpdateConnectionStatus(res.State, res.StartDate, res.NodeIDName, res.OutboundAdapterFallback);
                    return;
                }
            }
            catch (Exception) { }
            finally { isCheckingConnectionStatus = false; }

            // A single missed poll does not disconnect; state is reset only when RecordFailure
            // returns true, and a later success resets the counter.
            if (statusPollFailures.RecordFailure())
            {
                UpdateConnectionStatus(ConnectionState.Disconnected, null, string.Empty, false);
            }
        }

        public void StartConnectionStatusChecks()
        {
            ConnectionStatusCheckTimer.Enabled = true;
            ConnectionStatusCheckTimer.Start();
        }

        public void StopConnectionStatusChecks()
        {
            ConnectionStatusCheckTimer.Enabled = false;
            ConnectionStatusCheckTimer.Stop();
        }

        public async Task Reset()
        {
            // Local state is cleared before the stop request, so a null response from
            // StopConnection still leaves the manager disconnected.
            connectionState = ConnectionState.Disconnected;
            connectionStartDate = null;
            nodeIDName = string.Empty;
            OutboundAdapterFallback = false;
            SmartCountriesApplied = null;
            SmartDomainSuffixEnabledApplied = null;
            // Polling stops before the stop request, so no new tick can start during it.
            StopConnectionStatusChecks();
            await StopConnection();
        }

        public async Task<bool> StartConnection(TunnelStartRequest req)
        {
            var res = await LocalServiceManager.StartConnection(req);

            if (res != null)
            {
                LastStartError = res.Error;
                SmartCountriesApplied = res.SmartCountriesApplied;
                SmartDomainSuffixEnabledApplied = res.SmartDomainSuffixEnabledApplied;
                UpdateConnectionStatus(res.State, res.StartDate, res.NodeIDName, res.OutboundAdapterFallback);
                // A non-null response counts as success only if the service reports Connected; any
                // error text is kept in LastStartError.
                return res.State == ConnectionState.Connected;
            }
            // With no response, the error is cleared and the stored state is left as it was.
            LastStartError = null;
            return false;
        }

        public async Task<bool> StopConnection()
        {
            Logger.Info("Stop initiated (intentional)");
            var res = await LocalServiceManager.StopConnection();

            if (res != null)
            {
                // No fallback argument is passed, so the fallback flag drops back to false.
                UpdateConnectionStatus(res.State, res.StartDate, res.NodeIDName);
                return true;
            }
            return false;
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public ConnectionState ConnectionState => connectionState;
        public string LastStartError { get; private set; }
        public bool OutboundAdapterFallback { get; private set; }
        /// <summary>Country codes applied in the last successful start.</summary>
        public string[] SmartCountriesApplied { get; private set; }
        public bool? SmartDomainSuffixEnabledApplied { get; private set; }

        ConnectionState connectionState = ConnectionState.Disconnected;

        public bool IsConnected => connectionState == ConnectionState.Connected;
        /// <summary>
        /// Error is treated as disconnected as well, so both properties are false for any other
        /// state.
        /// </summary>
        public bool IsDisconnected => connectionState == ConnectionState.Disconnected || connectionState == ConnectionState.Error;

        public DateTime? ConnectionStartDate => connectionStartDate;

        public string NodeIDName => nodeIDName;

        DateTime? connectionStartDate = null;
    }
}
