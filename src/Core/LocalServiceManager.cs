using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ralmelix.Core
{
    /// <summary>
    /// Drives the local service that holds the tunnel: JSON over HTTP on loopback
    /// (GET /status, POST /start, POST /stop, POST /test, POST /log/clear) and, for the Windows
    /// service itself, ServiceController and the service executable beside the app.
    /// HTTP failures are not thrown: a call that gets no reply answers null.
    /// </summary>
    public class LocalServiceManager
    {
        private const string ServicePortValueName = "ServicePort";

        // Exit code of a service that has not run since boot; not a failure.
        private const int ERROR_SERVICE_NEVER_STARTED = 1077;
        private const int SC_MANAGER_CONNECT = 0x0001;
        private const int SERVICE_QUERY_STATUS = 0x0004;

        // No proxy: a system-wide proxy may point at the tunnel's own SOCKS port.
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // Enums travel by name (RoutingMode "Smart", VpnMode "Socks").
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        };

        private readonly string serviceName;
        private readonly string serviceFileName;
        private readonly int defaultPort;
        private readonly string? discoveryRegistryPath;

        public LocalServiceManager(string serviceName, string serviceFileName, int defaultPort, string? discoveryRegistryPath)
        {
            this.serviceName = serviceName;
            this.serviceFileName = serviceFileName;
            this.defaultPort = defaultPort;
            this.discoveryRegistryPath = discoveryRegistryPath;
        }

        /// <summary>
        /// Read on every call, so a service restarted on another port is found again. A missing or
        /// unreadable registry value (no registry at all off Windows) gives the default port.
        /// </summary>
        private int GetServicePort()
        {
            if (!string.IsNullOrEmpty(discoveryRegistryPath))
            {
                try
                {
                    var value = RegistryHelpers.GetRegistryValue(@"SOFTWARE\" + discoveryRegistryPath, ServicePortValueName);
                    if (value != null && int.TryParse(value.ToString(), out int port))
                        return port;
                }
                catch (Exception)
                {
                    // Treated like a missing value.
                }
            }

            return defaultPort;
        }

        private async Task<T?> Send<T>(HttpMethod method, string route, object? body, int timeoutSeconds) where T : class
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{GetServicePort()}{route}");
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, jsonSettings), Encoding.UTF8, "application/json");

                using var response = await http.SendAsync(request, cts.Token);
                if (!response.IsSuccessStatusCode)
                    return null;

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cts.Token));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<ConnectionStatus?> GetConnectionStatus()
        {
            return Send<ConnectionStatus>(HttpMethod.Get, "/status", null, 5);
        }

        /// <summary>
        /// The service answers once the tunnel is up or has failed; a failure carries its code in Error.
        /// </summary>
        public Task<ConnectionStatus?> StartConnection(TunnelStartRequest request)
        {
            return Send<ConnectionStatus>(HttpMethod.Post, "/start", request, 60);
        }

        /// <summary>
        /// The reply is the state after the stop.
        /// </summary>
        public Task<ConnectionStatus?> StopConnection()
        {
            return Send<ConnectionStatus>(HttpMethod.Post, "/stop", null, 30);
        }

        public async Task<ServerTestResult> TestServer(CustomServer server, string password, bool debugLogging)
        {
            var body = new
            {
                server.ID,
                server.Host,
                server.Port,
                server.Transport,
                server.Path,
                server.ServerName,
                server.Username,
                Password = password,
                DebugLogging = debugLogging
            };
            return await Send<ServerTestResult>(HttpMethod.Post, "/test", body, 30)
                ?? new ServerTestResult { Error = ServerTestResult.ServiceUnavailable };
        }

        public async Task ClearServiceLog()
        {
            await Send<object>(HttpMethod.Post, "/log/clear", null, 10);
        }

        /// <summary>
        /// Where the service reads geo-all.mmdb; created when missing, since files are copied straight into it.
        /// </summary>
        public static string BuildAppDataFolderPath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralmelix");
            Directory.CreateDirectory(folder);
            return folder;
        }

        #region Windows service

        private T QueryService<T>(Func<ServiceController, T> query, T fallback)
        {
            try
            {
                using var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
                return service == null ? fallback : query(service);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return fallback;
            }
        }

        public bool IsLocalServiceInstalled()
        {
            return QueryService(s => true, false);
        }

        public bool IsLocalServiceFileExists()
        {
            return AppUtil.IsLocalAppFileExists(serviceFileName);
        }

        /// <summary>
        /// Installed and stopped.
        /// </summary>
        public bool CanStartLocalService()
        {
            return QueryService(s => s.Status == ServiceControllerStatus.Stopped, false);
        }

        /// <summary>
        /// The service is stopped and its last run ended with an error exit code, i.e. it failed
        /// and the service control manager did not bring it back.
        /// </summary>
        public bool IsUnrecoverableStartupFailure()
        {
            return QueryService(s =>
            {
                if (s.Status != ServiceControllerStatus.Stopped)
                    return false;
                int exitCode = LastExitCode(serviceName);
                return exitCode != 0 && exitCode != ERROR_SERVICE_NEVER_STARTED;
            }, false);
        }

        public bool IsServiceAutoStartEnabled()
        {
            return QueryService(s => s.StartType == ServiceStartMode.Automatic, false);
        }

        /// <summary>
        /// The start type needs administrator rights: the app runs itself elevated with
        /// service-autostart-on|off, and this waits (up to 10 s) until the change shows, so the
        /// caller reads back the new state.
        /// </summary>
        public void SetServiceAutoStart(bool enabled)
        {
            if (!AppUtil.ExecuteAppCommandWithAdminRights(enabled ? "service-autostart-on" : "service-autostart-off"))
                return;

            for (int i = 0; i < 40 && IsServiceAutoStartEnabled() != enabled; i++)
                Thread.Sleep(250);
        }

        // The static members below run in the elevated process (App: start-service, install-service,
        // service-autostart-on|off).

        public static void StartLocalService(string serviceName)
        {
            try
            {
                using var service = new ServiceController(serviceName);
                if (service.Status == ServiceControllerStatus.Stopped)
                    service.Start();
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// The service executable registers itself ("install").
        /// </summary>
        public static bool InstallLocalService(string fileName)
        {
            return RunServiceFile(fileName, "install");
        }

        /// <summary>
        /// The service executable sets its own start type ("autostart-on" / "autostart-off").
        /// </summary>
        public static bool SetServiceAutoStart(string fileName, bool enabled)
        {
            return RunServiceFile(fileName, enabled ? "autostart-on" : "autostart-off");
        }

        // True when the service executable beside the app ran the command and exited with 0 within a minute.
        private static bool RunServiceFile(string fileName, string arguments)
        {
            using var process = AppUtil.StartLocalAppFileInHiddenWindow(fileName, arguments);
            return process != null && process.WaitForExit(60000) && process.ExitCode == 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, int access);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string serviceName, int access);

        [DllImport("advapi32.dll")]
        private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        // ServiceController doesn't expose the exit code; query-status access is all this needs,
        // so it works without elevation. 0 when it can't be read.
        private static int LastExitCode(string serviceName)
        {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
                return 0;

            IntPtr service = OpenService(manager, serviceName, SERVICE_QUERY_STATUS);
            try
            {
                return service != IntPtr.Zero && QueryServiceStatus(service, out var status) ? status.Win32ExitCode : 0;
            }
            finally
            {
                if (service != IntPtr.Zero)
                    CloseServiceHandle(service);
                CloseServiceHandle(manager);
            }
        }

        #endregion
    }
}
