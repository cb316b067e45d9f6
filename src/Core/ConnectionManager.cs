using System;
using System.Threading.Tasks;
using System.Timers;
using System.ServiceProcess;

namespace Ralmelix.Core
{
    // Note that accessing MainWindow and its child classes must be done on the main thread
    // which means that it must be accessed using VPNApp.InvokeOnMainThread
    public class ConnectionManager
    {
        public event ConnectionStatusChanged? ConnectionStatusChanged;

        private const int ConnectionStatusCheckIntervalInSeconds = 1;

        private ConnectionState connectionState = ConnectionState.Disconnected;

        private DateTime? connectionStartDate;
        
        private System.Timers.Timer ConnectionStatusCheckTimer = new System.Timers.Timer();

        private bool isCheckingConnectionStatus;
        
        public LocalServiceManager LocalServiceManager { get; private set; }

        private string nodeIDName = string.Empty;

        // Consecutive status poll failures. The timer poll catches its own
        // exceptions, so once the service goes unreachable this is what
        // drives the UI back to Disconnected.
        private readonly Ralmelix.Core.StatusPollFailures statusPollFailures = new Ralmelix.Core.StatusPollFailures();

        /// <summary>
        /// The one-second poll does not start here; StartConnectionStatusChecks starts it.
        /// </summary>
        public ConnectionManager(string serviceName, string serviceFileName, int defaultLocalServicePort,
            string localServiceDiscoveryRegistryPath)
        {
            LocalServiceManager = new LocalServiceManager(serviceName, serviceFileName, defaultLocalServicePort,
                localServiceDiscoveryRegistryPath);

            ConnectionStatusCheckTimer.Interval = 1000 * ConnectionStatusCheckIntervalInSeconds;
            ConnectionStatusCheckTimer.Elapsed += ConnectionStatusCheckTimer_Elapsed;
        }

        public ConnectionState ConnectionState => connectionState;

        // Detail of the last failed StartConnection (null when not failed / cleared by a successful start).
        public string? LastStartError { get; private set; }

        // True when the service fell back to the default outbound interface
        // instead of the requested one.
        public bool OutboundAdapterFallback { get; private set; }

        // Smart-routing values the service reported as applied on start.
        // Null until the first successful connect.
        public string[]? SmartCountriesApplied { get; private set; }
        public bool? SmartDomainSuffixEnabledApplied { get; private set; }

        /// <summary>
        /// Fields are updated before the main-thread hop, so the getters reflect the new state
        /// immediately on the calling thread. The log line is written only on a state change. The
        /// event is raised on every call, including each successful one-second poll.
        /// </summary>
        private void UpdateConnectionStatus(ConnectionState newState, DateTime? newStartDate, string newNodeIDName,
            bool outboundAdapterFallback = false)
        {
            var previousState = connectionState;
            if (newState != previousState)
            {
                var nodePart = string.IsNullOrEmpty(newNodeIDName) ? "" : $" node={newNodeIDName}";
                Logger.Info($"Connection state: {previousState} -> {newState}{nodePart}");
            }
            connectionState = newState;
            connectionStartDate = newStartDate;
            nodeIDName = newNodeIDName;
            OutboundAdapterFallback = outboundAdapterFallback;

            VPNApp.InvokeOnMainThread(() =>
            {
                ConnectionStatusChanged?.Invoke(newState, newStartDate, newNodeIDName);
            });
        }

        public bool IsConnected => connectionState == ConnectionState.Connected;

        /// <summary>
        /// Error counts as disconnected, so callers treat a failed tunnel as one they may start
        /// again.
        /// </summary>
        public bool IsDisconnected => connectionState == ConnectionState.Disconnected || connectionState == ConnectionState.Error;

        public DateTime? ConnectionStartDate => connectionStartDate;

        public string NodeIDName => nodeIDName;

        /// <summary>
        /// Not awaited. CheckConnectionStatus catches its own exceptions, so the discarded task
        /// never faults.
        /// </summary>
        private void ConnectionStatusCheckTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            CheckConnectionStatus();
        }

        private async Task CheckConnectionStatus()
        {
            // A poll slower than the 1 s interval makes later ticks return here rather than queue
            // up.
            if (isCheckingConnectionStatus) return;

            isCheckingConnectionStatus = true;

            try
            {
                var status = await LocalServiceManager.GetConnectionStatus();

                if (status != null)
                {
                    statusPollFailures.Reset();
                    UpdateConnectionStatus(status.State, status.StartDate, status.NodeIDName, status.OutboundAdapterFallback);
                    return;
                }

                // GetConnectionStatus returned null (soft failure). Tolerate transient
                // blips; only after enough consecutive failures do we treat the
                // service as gone and fall back to Disconnected.
                if (statusPollFailures.RecordFailure())
                {
                    UpdateConnectionStatus(ConnectionState.Disconnected, null, string.Empty);
                }
            }
            catch (Exception)
            {
                if (statusPollFailures.RecordFailure())
                {
                    UpdateConnectionStatus(ConnectionState.Disconnected, null, string.Empty);
                }
            }
            finally
            {
                isCheckingConnectionStatus = false;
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

        /// <summary>
        /// State is cleared directly without raising ConnectionStatusChanged. Only the
        /// StopConnection reply, if the service answers, raises the event.
        /// </summary>
        public async Task Reset()
        {
            connectionState = ConnectionState.Disconnected;
            connectionStartDate = null;
            nodeIDName = string.Empty;
            OutboundAdapterFallback = false;
            SmartCountriesApplied = null;
            SmartDomainSuffixEnabledApplied = null;

            StopConnectionStatusChecks();

            await StopConnection();
        }

        public async Task<bool> StartConnection(Ralmelix.Core.TunnelStartRequest req)
        {
            // Returns true only when the service reports Connected. Any other reported state is
            // still published through UpdateConnectionStatus.
            var response = await LocalServiceManager.StartConnection(req);

            if (response != null)
            {
                // Null on success, populated with the service's detail on failure
                // so callers can surface it.
                LastStartError = response.Error;
                // Keep what the service actually applied, not what was requested.
                SmartCountriesApplied = response.SmartCountriesApplied;
                SmartDomainSuffixEnabledApplied = response.SmartDomainSuffixEnabledApplied;

                UpdateConnectionStatus(response.State, response.StartDate, response.NodeIDName, response.OutboundAdapterFallback);

                return response.State == ConnectionState.Connected;
            }

            // With no reply, the state and applied smart-routing values stay as they were.
            LastStartError = null;
            return false;
        }

        /// <summary>
        /// Reports true whenever the service answered, whatever state it returned. No fallback flag
        /// is passed, so OutboundAdapterFallback resets to false.
        /// </summary>
        public async Task<bool> StopConnection()
        {
            Logger.Info("Stop initiated (intentional)");

            var status = await LocalServiceManager.StopConnection();

            if (status != null)
            {
                UpdateConnectionStatus(status.State, status.StartDate, status.NodeIDName);

                return true;
            }

            return false;
        }
    }
}
