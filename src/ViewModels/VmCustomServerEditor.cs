/*
 * Backs the add/edit dialog for a custom server and supplies the country list and test-result
 * wording it uses. The editor copies a server, or a blank one when none is given, into editable
 * string fields; editing name, transport, host, port or path clears the current error. Save and
 * Test both go through Validated, which trims and converts the fields into a new server object and
 * sets Error when that object fails its own validity check. Test runs asynchronously through the
 * local service while its command is disabled, and CustomServerTestText turns the outcome into a
 * localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ralmelix.AppLogic;
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class CountryOption
    {
        public string Code { get; }
        public string Name { get; }

        /// <summary>
        /// Relative URI to the bundled flag; null when there is no country code, which is also when
        /// ShowGlobe is true.
        /// </summary>
        public Uri FlagSource
        {
            get
            {
                if (!string.IsNullOrEmpty(Code))
                    return new Uri($"/Resources/CountryFlags/{Code}.png", UriKind.Relative);
                return null;
            }
        }

        public bool ShowGlobe => string.IsNullOrEmpty(Code);

        public CountryOption(string code, string name)
        {
            Code = code;
            Name = name;
        }

        /// <summary>
        /// Builds the picker list from the catalog codes plus "ua", deduplicated and sorted by
        /// localized name, ignoring case in the current culture.
        /// </summary>
        public static List<CountryOption> All()
        {
            var countries = CountryCatalog.Entries
                .Select(e => e.Code)
                .Concat(new[] { "ua" })
                .Distinct()
                .Select(code => new CountryOption(code, LocalizationHelper.GetCountryDisplayName(code)))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase);

            // The empty-code "none" entry is prepended after sorting, so it is always first; the
            // editor relies on Countries[0] being this entry.
            return new[] { new CountryOption(string.Empty, LocalizationHelper.GetString("loc_CustomServer_CountryNone")) }
                .Concat(countries)
                .ToList();
        }
    }

    public class VmCustomServerEditor : PropertyChangedHandler
    {
        /// <summary>
        /// The server being edited, or null when adding; its ID is reused on save and it is what
        /// Delete removes.
        /// </summary>
        private readonly CustomServer original;
        private readonly Action hideDialog;

        public bool IsNew { get; }
        public string Title => LocalizationHelper.GetString(IsNew ? "loc_CustomServer_AddTitle" : "loc_CustomServer_EditTitle");

        private string _name;
        public string Name
        {
            get => _name;
            // Any edit clears the error left by the last failed validation.
            set { _name = value; HandlePropertyChanged(nameof(Name)); ClearError(); }
        }

        public List<CountryOption> Countries { get; } = CountryOption.All();

        private CountryOption _country;
        public CountryOption Country
        {
            get => _country;
            set { _country = value; HandlePropertyChanged(nameof(Country)); }
        }

        public string[] Transports { get; } = { "ws", "wss" };

        private string _transport;
        public string Transport
        {
            get => _transport;
            set
            {
                _transport = value;
                HandlePropertyChanged(nameof(Transport));
                // IsWss is derived from Transport, so it is notified too; Validated keeps
                // ServerName only when IsWss is true.
                HandlePropertyChanged(nameof(IsWss));
                ClearError();
            }
        }
        public bool IsWss => Transport == "wss";

        private string _host;
        public string Host
        {
            get => _host;
            set { _host = value; HandlePropertyChanged(nameof(Host)); ClearError(); }
        }

        private string _port;
        public string Port
        {
            get => _port;
            set { _port = value; HandlePropertyChanged(nameof(Port)); ClearError(); }
        }

        private string _path;
        public string Path
        {
            get => _path;
            set { _path = value; HandlePropertyChanged(nameof(Path)); ClearError(); }
        }

        private string _serverName;
        public string ServerName
        {
            get => _serverName;
            // Unlike name, transport, host, port and path, editing this does not clear Error.
            set { _serverName = value; HandlePropertyChanged(nameof(ServerName)); }
        }

        private string _username;
        public string Username
        {
            get => _username;
            set { _username = value; HandlePropertyChanged(nameof(Username)); }
        }

        /// <summary>
        /// Plain property with no change notification; passed alongside the server on save and
        /// test.
        /// </summary>
        public string Password { get; set; }

        private string _error;
        public string Error
        {
            get => _error;
            private set { _error = value; HandlePropertyChanged(nameof(Error)); HandlePropertyChanged(nameof(HasError)); }
        }
        public bool HasError => !string.IsNullOrEmpty(Error);

        private string _testText;
        public string TestText
        {
            get => _testText;
            private set { _testText = value; HandlePropertyChanged(nameof(TestText)); }
        }

        private CustomServerTestState _testState;
        public CustomServerTestState TestState
        {
            get => _testState;
            private set { _testState = value; HandlePropertyChanged(nameof(TestState)); }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand DeleteCommand { get; }
        public ActionCommand TestCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand PasteCommand { get; }

        public VmCustomServerEditor(CustomServer server, string password, Action hideDialog, Action importFile, Action paste)
        {
            original = server;
            this.hideDialog = hideDialog;
            IsNew = server == null;

            var source = server ?? new CustomServer();
            _name = source.Name;
            // A country code missing from the list, including an empty one, falls back to the
            // "none" entry.
            _country = Countries.FirstOrDefault(c => c.Code == source.Country) ?? Countries[0];
            _transport = source.Transport;
            _host = source.Host;
            // Held as text for editing; Validated parses it back to an integer.
            _port = source.Port.ToString();
            _path = source.Path;
            _serverName = source.ServerName;
            _username = source.Username;
            Password = password ?? string.Empty;

            SaveCommand = new ActionCommand(Save);
            CancelCommand = new ActionCommand(hideDialog);
            // Delete is only enabled when an existing server was passed in.
            DeleteCommand = new ActionCommand(Delete, () => !IsNew);
            // Test stays disabled while a test is running; Test refreshes the command itself
            // because changing TestState does not.
            TestCommand = new ActionCommand(Test, () => TestState != CustomServerTestState.Running);
            // The editor dialog is hidden before the import or paste action runs.
            ImportCommand = new ActionCommand(() => { hideDialog(); importFile(); });
            PasteCommand = new ActionCommand(() => { hideDialog(); paste(); });
        }

        internal CustomServer Validated()
        {
            // Whitespace is trimmed before parsing: " 8443 " gives 8443, while "" or "abc" leave
            // port at 0, which is passed on to the validity check.
            int.TryParse((Port ?? string.Empty).Trim(), out var port);

            // Builds a fresh object rather than changing the original: an existing server keeps
            // its ID, a new one gets a new ID, a blank path becomes "/", and ServerName is emptied
            // unless the transport is wss.
            var server = new CustomServer
            {
                ID = original?.ID ?? CustomServer.NewID(),
                Name = (Name ?? string.Empty).Trim(),
                Country = Country?.Code ?? string.Empty,
                Transport = Transport,
                Host = (Host ?? string.Empty).Trim(),
                Port = port,
                Path = string.IsNullOrWhiteSpace(Path) ? "/"
                                                       : Path.Trim(),
                ServerName = IsWss ? (ServerName ?? string.Empty).Trim() : string.Empty,
                Username = (Username ?? string.Empty).Trim()
            };

            // On failure a generic localized message is set and null is returned, which Save and
            // Test both treat as a reason to stop.
            if (!server.IsValid)
            {
                Error = LocalizationHelper.GetString("loc_CustomServer_Invalid");
                return null;
            }
            return server;
        }

        private void ClearError() => Error = null;

        private void Save()
        {
            var server = Validated();
            if (server == null)
                return;

            // The dialog closes only after the store has been given the server and password.
            VPNApp.CustomServers.Save(server, Password);
            hideDialog();
        }

        private void Delete()
        {
            // The confirmation text is formatted with the original server's name; any result other
            // than OK leaves everything unchanged.
            var result = CustomMessageBox.ShowOKCancel(
                Application.Current.MainWindow,
                string.Format(LocalizationHelper.GetString("loc_CustomServer_DeleteConfirm"), original.Name),
                LocalizationHelper.GetString("loc_CustomServer_DeleteTitle"),
                LocalizationHelper.GetString("loc_CustomServer_Delete"),
                null,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.OK)
                return;

            VPNApp.CustomServers.Delete(original);
            hideDialog();
        }

        private async void Test()
        {
            var server = Validated();
            if (server == null)
                return;

            // Entering Running and calling UpdateCanExecute disables the Test button until the
            // result arrives.
            TestState = CustomServerTestState.Running;
            TestText = LocalizationHelper.GetString("loc_CustomServer_Testing");
            TestCommand.UpdateCanExecute();

            var result = await CustomServerTestText.Run(server, Password);
            // The message is built from the validated copy, so an unreachable error shows the
            // trimmed host and the parsed port.
            TestText = CustomServerTestText.Describe(result, server);
            TestState = result.Ok ? CustomServerTestState.Ok : CustomServerTestState.Failed;
            TestCommand.UpdateCanExecute();
        }

    }

    public static class CustomServerTestText
    {
        /// <summary>
        /// A success formats the measured milliseconds, using 0 when none were reported; known
        /// error codes get their own messages.
        /// </summary>
        public static string Describe(ServerTestResult result, CustomServer server)
        {
            if (result.Ok)
                return string.Format(LocalizationHelper.GetString("loc_CustomServer_TestOk"), result.Milliseconds ?? 0);

            switch (result.Error)
            {
                case "unreachable":
                    // The placeholder receives the host as formatted by FormatHost, a colon, then
                    // the port, for example ending in ":443".
                    return string.Format(LocalizationHelper.GetString("loc_CustomServer_TestUnreachable"),
                        string.Format("{0}:{1}", CustomServer.FormatHost(server.Host), server.Port));

                case "proxy_failed":
                    return LocalizationHelper.GetString("loc_CustomServer_TestProxyFailed");

                case "busy":
                    return LocalizationHelper.GetString("loc_CustomServer_TestBusy");

                case "service_unavailable":
                    return LocalizationHelper.GetString("loc_CustomServer_TestServiceUnavailable");

                // Unknown or null error codes fall back to the generic start-failed message.
                default:
                    return LocalizationHelper.GetString("loc_CustomServer_TestStartFailed");
            }
        }

        public static Task<ServerTestResult> Run(CustomServer server, string password)
        {
            // Without a local service manager, a completed result carrying "service_unavailable"
            // is returned, which Describe maps to its own message.
            var serviceManager = VPNApp.ConnectionManager?.LocalServiceManager;
            if (serviceManager == null)
                return Task.FromResult(new ServerTestResult { Error = "service_unavailable" });

            // Debug logging defaults to true when no settings manager is available.
            return serviceManager.TestServer(server, password, VPNApp.SettingsManager?.DebugLoggingEnabled ?? true);
        }
    }
}
