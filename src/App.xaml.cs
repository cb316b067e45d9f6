/*
 * The WPF application object. The constructor sets up crash reporting, which screenshot mode
 * skips, and an explicit shutdown mode. Application_Startup either runs a one-shot command taken
 * from the first non-modifier argument and exits, or tries to claim a named single-instance mutex.
 * The first instance starts background threads that wait on named events, so later launches can
 * ask it to show its window or quit. It then initialises the core through InitAndStart and builds
 * the main window, while a later instance only signals the show event and exits. Screenshot mode
 * renders a fixed list of views to PNG files, using nested dispatcher frames to pump the UI while
 * it waits for work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ralmelix.API;
using Ralmelix.Core;
using Ralmelix.Resources;
using Ralmelix.Views.Main;
using Sentry;

namespace Ralmelix
{
  public partial class App : Application
  {
    /// <summary>
    /// Set by SetStartupSplash and cleared by CloseStartupSplash; null means no splash is open.
    /// </summary>
    private SplashScreen? startupSplash;
    /// <summary>
    /// Computed in the constructor from the raw process arguments, because it is needed before
    /// Startup runs; it skips Sentry initialisation and the shutdown logging in OnExit.
    /// </summary>
    private readonly bool isScreenshotMode;

    /// <summary>
    /// Used as the last step of BringToForeground, after WPF's own Activate call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public App()
    {
      // Registered before anything else, so exceptions raised on the UI thread later in the
      // constructor or startup are caught.
      DispatcherUnhandledException += App_DispatcherUnhandledException;

      // Scans every process argument, including the executable path, case-insensitively, so a
      // /screenshot: argument anywhere enables this flag, while Application_Startup only acts on
      // the first non-modifier argument.
      isScreenshotMode = Array.Exists(
        Environment.GetCommandLineArgs(),
        a => a.StartsWith("/screenshot:", StringComparison.OrdinalIgnoreCase)
        );

      // Environment falls back to "production" when the environment variable is unset.
      var sentryOptions = new SentryOptions
      {
        Dsn = "http://YOUR_SENTRY_KEY@errors.example:9000/30",
        AttachStacktrace = true,
        SendDefaultPii = false,
        ServerName = "windows-gui",
        Environment = Environment.GetEnvironmentVariable("RALMELIX_SENTRY_ENVIRONMENT") ?? "production"
      };

      // Strips the server name, the device context and the user IP from each event; the event is
      // returned rather than null, so it is still sent.
      sentryOptions.SetBeforeSend((evt, hint) =>
      {
        evt.ServerName = null;
        evt.Contexts.Remove("device");
        if (evt.User is not null)
          evt.User.IpAddress = null;
        return evt;
      });

      if (!isScreenshotMode)
        SentrySdk.Init(sentryOptions);

      // With OnExplicitShutdown, closing or hiding the main window does not end the process; only
      // Shutdown does, which is why every command branch below calls it.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    public bool StartMinimized { get; private set; }

    /// <summary>
    /// Named kernel objects without a Global\ prefix live in the session namespace, so they
    /// coordinate processes of the same user session.
    /// </summary>
    private const string SingleInstanceMutexName = "RalmelixVPN_SingleInstanceMutex";
    private const string SingleInstanceEventName = "RalmelixVPN_SingleInstanceEvent";
    /// <summary>
    /// Owned for the lifetime of the first instance; its existence is what IsAnotherInstanceRunning
    /// probes.
    /// </summary>
    private Mutex? singleInstanceMutex = null;
    private EventWaitHandle? singleInstanceEvent = null;

    /// <summary>
    /// The quit mutex tells a process whether it was the first to create it, and the quit event,
    /// set by a "quit" launch, wakes the running instance's quit listener.
    /// </summary>
    private const string QuitInstanceMutexName = "RalmelixVPN_QuitInstanceMutex";
    private const string QuitInstanceEventName = "RalmelixVPN_QuitInstanceEvent";

    private Mutex? quitInstanceMutex = null;
    private EventWaitHandle? quitInstanceEvent = null;

    private const string ToggleConnectionInstanceMutexName = "RalmelixVPN_ToggleConnectionInstanceMutex";
    private const string ToggleConnectionInstanceEventName = "RalmelixVPN_ToggleConnectionInstanceEvent";

    private Mutex? toggleConnectionInstanceMutex = null;
    private EventWaitHandle? toggleConnectionInstanceEvent = null;

    /// <summary>
    /// Probes without creating anything: TryOpenExisting succeeds while any process holds the named
    /// mutex, and the handle is disposed at once so the probe itself doesn't keep the object alive.
    /// </summary>
    internal static bool IsAnotherInstanceRunning()
    {
      try
      {
        if (Mutex.TryOpenExisting(SingleInstanceMutexName, out var mutex))
        {
          mutex.Dispose();
          return true;
        }
      }
      catch (UnauthorizedAccessException)
      {
        // Exists but owned by an elevated process
        return true;
      }
      catch (Exception)
      {
        // Probe failed (rare); fall through to normal startup handling.
      }
      // Also reached when the probe threw anything other than UnauthorizedAccessException.
      return false;
    }

    internal void SetStartupSplash(SplashScreen splash)
    {
      startupSplash = splash;
    }

    internal void CloseStartupSplash()
    {
      if (startupSplash is null)
        return;

      // Closes with a 200 ms fade; clearing the field makes later calls, such as the one in
      // OnExit, no-ops.
      startupSplash.Close(TimeSpan.FromMilliseconds(200));
      startupSplash = null;
    }

    private const string LOCAL_SERVICE_NAME = "RalmelixService";
    private const string LOCAL_SERVICE_FILENAME = "ralmelix-service.exe";
    private const int DEFAULT_LOCAL_SERVICE_PORT = 50000;


    /// <summary>
    /// Sets e.Handled in both branches, so no UI-thread exception ends the application.
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      if (EnvironmentFaultClassifier.IsFrameworkTypeLoadFailure(e.Exception))
      {
        // A damaged .NET Framework install breaks type loading in the WPF/UI-Automation stack.
        // That is an environment fault, not an application bug - report it at most as a log line.
        Core.Logger.Warn($"Damaged .NET Framework install: {e.Exception.GetType().Name} from the WPF/UI-Automation stack; not reported");
      }
      else
      {
        ExceptionManager.CaptureExceptionWithExtraData(e.Exception, new Optional<bool>(true));
      }

      e.Handled = true;
    }


    public void ShowWindow()
    {
      BringToForeground();
    }

    public void HideWindow()
    {
      MainWindow!.Hide();
    }

    /// <summary>
    /// Works through restore, show, activate and a Topmost toggle, then calls the Win32 foreground
    /// call, since Activate alone may not raise the window above other applications.
    /// </summary>
    public void BringToForeground()
    {
      var window = MainWindow;
      if (window is null)
        return;

      // Restore from minimized first so Show() shows the window.
      if (window.WindowState == WindowState.Minimized)
        window.WindowState = WindowState.Normal;

      if (window.Visibility != Visibility.Visible)
        window.Show();
      window.ShowInTaskbar = true;
      window.Activate();

      // Toggle Topmost to bring the window in front of other applications.
      window.Topmost = true;
      // Setting and then clearing Topmost raises the window once and leaves it as an ordinary
      // window.
      window.Topmost = false;

      // The window has been shown by this point, so the interop helper yields its real handle.
      SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(window).Handle);
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // Always create and hold the quit event so other processes can signal this one.
      quitInstanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitInstanceEventName);
      // owns is true only when no other process held the quit mutex; the "quit" branch uses it to
      // decide whether there is a running instance to signal.
      quitInstanceMutex = new Mutex(true, QuitInstanceMutexName, out var owns);
      GC.KeepAlive(quitInstanceMutex);

      // Read from the full argument list before modifier arguments are stripped below.
      StartMinimized = AppUtil.HasLaunchMinimizedArgument(e.Args);

      var mainargs = AppUtil.StripModifierArguments(e.Args);

      if (mainargs.Length > 0)
      {
        // Only the first remaining argument is examined; any further arguments are ignored.
        var arg = mainargs[0].ToLowerInvariant();
        
        if (arg.StartsWith("/screenshot:", StringComparison.OrdinalIgnoreCase))
        {
          // The folder comes from the lower-cased argument, so "/screenshot:C:\Out" yields
          // "c:\out".
          var outputFolder = arg.Substring("/screenshot:".Length);
          var exitCode = HandleScreenshotMode(outputFolder);
          // HandleScreenshotMode returns 0 when every capture succeeded and 1 otherwise, and that
          // becomes the process exit code.
          Shutdown(exitCode);
          return;
        }

        // The service commands do nothing without administrator rights, and still exit.
        if (arg == "start-service")
        {
          if (AppUtil.IsAdministrator())
            LocalServiceManager.StartLocalService(LOCAL_SERVICE_NAME);

          Shutdown();
          return;
        }

        if (arg == "install-service")
        {
          // The service is started only when the install call reports success.
          if (AppUtil.IsAdministrator() && LocalServiceManager.InstallLocalService(LOCAL_SERVICE_FILENAME))
            LocalServiceManager.StartLocalService(LOCAL_SERVICE_NAME);

          Shutdown();
          return;
        }

        if (arg == "service-autostart-on" || arg == "service-autostart-off")
        {
          if (AppUtil.IsAdministrator())
            LocalServiceManager.SetServiceAutoStart(LOCAL_SERVICE_FILENAME, arg == "service-autostart-on");

          Shutdown();
          return;
        }

        // If this process owns the quit mutex, no other instance holds it, so there is nothing to
        // signal.
        if (arg == "quit")
        {
          if (!owns)
            quitInstanceEvent.Set();

          Shutdown();
          return;
        }

        // Unknown argument: ignore and exit.
        Shutdown();
        return;
      }

      // Reached only when no non-modifier argument was given.
      singleInstanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstanceEventName);
      singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
      GC.KeepAlive(singleInstanceMutex);

      // After a reset the previous process may still hold the mutex briefly;
      // wait up to 10 seconds for it before conceding.
      if (!isFirstInstance && AppUtil.HasAfterResetArgument(e.Args))
      {
        try
        {
          // WaitOne returns true when the mutex is acquired within 10 seconds; otherwise this
          // launch treats itself as a second instance.
          isFirstInstance = singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
          // The previous owner died without releasing; we now own the mutex.
          isFirstInstance = true;
        }
      }

      if (isFirstInstance)
      {
        if (singleInstanceEvent != null)
        {
          // The event is AutoReset, so each Set from a later launch wakes this wait once.
          // Dispatcher.Invoke moves the call onto the UI thread, and IsBackground keeps the thread
          // from holding the process open.
          var showWindowListener = new Thread((o) =>
          {
            while (singleInstanceEvent.WaitOne())
            {
              Dispatcher.Invoke(ShowWindow);
            }
          }) { IsBackground = true };
          showWindowListener.Start();
        }

        if (quitInstanceEvent != null)
        {
          // Same pattern as the show listener: each Set of the quit event runs Shutdown on the UI
          // thread.
          var quitListener = new Thread((o) =>
          {
            while (quitInstanceEvent.WaitOne())
            {
              Dispatcher.Invoke(Shutdown);
            }
          }) { IsBackground = true };
          quitListener.Start();
        }

        DnsApi.FlushDNS();

        try
        {
          InitAndStart();
          // When VPNApp reports it is not initialised, startup ends here without creating a main
          // window.
          if (!VPNApp.IsInitialized)
            return;

          var mw = new MainWindow();
          MainWindow = mw;

          // When started minimised, the window is created but not shown; a later ShowWindow call
          // shows it through BringToForeground.
          if (!StartMinimized)
            mw.Show();
        }
        catch (Exception ex)
        {
          ExceptionManager.CaptureException(ex);
          Core.Logger.Error("GUI startup failed", ex);
          System.Windows.MessageBox.Show(string.Format(Strings.AppStartupFailedDialogText, ex.Message),
            Strings.AppStartupFailedDialogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
          // Releases the mutex so a new launch can become the first instance; any failure here is
          // ignored.
          try { singleInstanceMutex?.ReleaseMutex(); } catch (Exception) { }
          Shutdown();
          return;
        }
      }
      else
      {
        // A second instance only wakes the first instance's show listener; no arguments are passed
        // on.
        singleInstanceEvent.Set();
        Shutdown();
        return;
      }

    }


    private void Application_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
      // NOOP
    }

    protected void InitAndStart()
    {
      Version version = GetType().Assembly.GetName().Version!;
      var strVer = version.Major + "." + version.Minor;
      var iBuild = version.Build;
      APIServer.Init(strVer, iBuild.ToString());
      Core.Logger.Init($"Ralmelix GUI v{strVer} build {iBuild}");
      // APIServer and the logger are initialised before VPNApp.Init.
      VPNApp.Init("Ralmelix", strVer, iBuild, LOCAL_SERVICE_NAME, LOCAL_SERVICE_FILENAME, DEFAULT_LOCAL_SERVICE_PORT,
        "Ralmelix", "https://vpn-provider.example/index.php?rp=/knowledgebase/3/terms.html", "https://vpn-provider.example/index.php?rp=/knowledgebase/4/privacy.html");
      // The debug logging setting is only applied once VPNApp.Init has finished (not after a settings reset).
      if (VPNApp.IsInitialized)
        Core.Logger.Enabled = VPNApp.SettingsManager.DebugLoggingEnabled;
    }

    protected override void OnExit(ExitEventArgs e)
    {
      CloseStartupSplash();

      if (!isScreenshotMode)
      {
        // Screenshot runs skip this log line and VPNApp.Shutdown; the log is flushed in both
        // cases.
        Core.Logger.Info("GUI shutting down (exit code " + e.ApplicationExitCode + ")");
        VPNApp.Shutdown();
      }

      Core.Logger.Flush();
      base.OnExit(e);
    }

    /// <summary>
    /// Handles screenshot generation.
    /// Writes one PNG per view into outputFolder using a fresh VmRoot.
    /// </summary>
    private int HandleScreenshotMode(string outputFolder)
    {
      // One VmRoot is shared by all captures, so each open step navigates the same view model
      // tree. Login is attempted only when both environment variables are non-empty.
      var screenshotRoot = new Ralmelix.ViewModels.VmRoot();
      var screenshotEmail = Environment.GetEnvironmentVariable("RALMELIX_SCREENSHOT_EMAIL");
      var screenshotPassword = Environment.GetEnvironmentVariable("RALMELIX_SCREENSHOT_PASSWORD");
      var attemptLogin = !string.IsNullOrEmpty(screenshotEmail) && !string.IsNullOrEmpty(screenshotPassword);

      // Captures with the default frame of 1080×748.
      void CaptureDefault(System.Windows.Controls.UserControl control, string path) =>
        Core.ScreenshotExporter.Capture(control, path, 1080, 748);

      // ── Helper for views that open inside the settings page ────

      System.Windows.Controls.UserControl ShowSettingsView(Action<ViewModels.VmSettings>? openDialog)
      {
        // Shows the main view first, then settings; the optional callback receives the settings
        // view model so it can open a sub-page.
        screenshotRoot.ShowMainView();
        screenshotRoot.MainViewModel.ShowSettings(openDialog);
        return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
      }

      // Each entry holds the file name, a function that opens and returns the view, an optional
      // pre-capture hook (null in every entry here), a log label and the capture function.
      var captures = new List<(string file, Func<System.Windows.Controls.UserControl> open,
                               Action<System.Windows.Controls.UserControl>? preCapture, string label,
                               Action<System.Windows.Controls.UserControl, string> capture)>
      {
        // ── Main window ───────────
        ("main_window.png",
          () =>
          {
            screenshotRoot.ShowMainView();
            App.AwaitTask(screenshotRoot.RefreshNodesAsync());
            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Main window",
          CaptureDefault),

        // ── Main window – elevation required ────────────────────
        ("main_window_elevation_required.png",
          () =>
          {
            screenshotRoot.ShowMainView();
            App.AwaitTask(screenshotRoot.RefreshNodesAsync());
            // The elevation flag is set only when the current view's data context is a
            // VmConnection; otherwise the view is captured without it.
            var mainVm = screenshotRoot.MainViewModel.CurrentView?.DataContext as ViewModels.VmConnection;
            mainVm?.SetConnectRequiresElevationForScreenshot(true);
            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Main window (elevation required)",
          CaptureDefault),

        // ── General settings – default scroll (top) ────────────
        ("settings_general.png",
          () => ShowSettingsView(null),
          null,
          "Settings container (top)",
          CaptureDefault),

        // ── General settings – scrolled down ────────────
        // A large offset clamps to the actual ScrollViewer extent.
        ("settings_general_scrolled.png",
          () => ShowSettingsView(null),
          null,
          "Settings container (scrolled)",
          (control, path) => Core.ScreenshotExporter.CaptureScrolledTo(control, path, 999999d, 1080, 748)),

        // ── Sign-In page ─────────────────────────────────────────
        ("signin.png",
          () =>
          {
            screenshotRoot.ShowLogin();
            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Sign-in",
          CaptureDefault),

        // ── Registration page ──────────────────────────────────
        ("register.png",
          () =>
          {
            screenshotRoot.ShowRegisterPage();
            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Register",
          CaptureDefault),

        // ── Settings – Smart routing ─────────────────────────────
        ("settings_network.png",
          () =>
          {
            // Wait until the smart routing list has finished loading.
            ViewModels.VmSettings? settingsVm = null;
            // The callback stores the settings view model so WaitForCondition can poll its loading
            // flag; after 3 seconds the capture goes ahead regardless.
            var finalSettings = ShowSettingsView(vm =>
            {
              settingsVm = vm;
              vm.SmartRouting_ShowCommand.Execute(null);
            });
            WaitForCondition(() => settingsVm != null && !settingsVm.SmartRouting_IsLoading, timeoutSeconds: 3);
            return finalSettings;
          },
          null,
          "Settings → Smart routing",
          CaptureDefault),

        // ── Settings – Bypass domains ───────────────────────────
        ("settings_bypass.png",
          () => ShowSettingsView(vm => vm.BypassDomains_ShowCommand.Execute(null)),
          null,
          "Settings → Bypass domains",
          CaptureDefault),

        // ── Settings – MTU ───────────────────────────────────────
        ("settings_mtu.png",
          () => ShowSettingsView(vm => vm.Mtu_ShowCommand.Execute(null)),
          null,
          "Settings → MTU",
          CaptureDefault),

        // ── Settings – Debug logging ────────────────────────────
        ("settings_debuglog.png",
          () => ShowSettingsView(vm => vm.DebugLog_ShowCommand.Execute(null)),
          null,
          "Settings → Debug log",
          CaptureDefault),

        // ── Settings – Update ──
        ("settings_update.png",
          () =>
          {
            screenshotRoot.ShowMainView();
            var mainVm = screenshotRoot.MainViewModel;

            // Step 1: show settings
            mainVm.ShowSettings(null);

            // Step 2: build a sample update dialog and open it through the host dialog overlay.
            var upd = new AppUpdateOffer
            {
              Title   = "A new version is available",
              Text    = "Ralmelix VPN has a new version with performance improvements and bug fixes.",
              Url     = "https://ralmelix.example/download",
              Version = "1.0.50",
            };
            // The update view model gets the host's HideDialog as its close callback.
            var hostDialog = new ViewModels.VmMain.DialogControls(mainVm);
            var updateDialog = ViewModels.Utils.ViewInstantiation.MkView<UpdateViewControl, ViewModels.VmUpdateDialog>(
              new ViewModels.VmUpdateDialog(upd, hostDialog.HideDialog));
            hostDialog.ShowDialog(updateDialog);

            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Settings → Update",
          CaptureDefault),

        // ── Share dialog (Sign-In required) ───────────────────────
        ("settings_share.png",
          () =>
          {
            // Without credentials no login was attempted, so a bare ShareViewControl is rendered
            // instead of the main view.
            if (!attemptLogin)
            {
              // Fallback: render empty state when no account is configured
              return new Ralmelix.Views.Main.ShareViewControl();
            }

            screenshotRoot.ShowMainView();
            screenshotRoot.MainViewModel.ShowShare();

            return (System.Windows.Controls.UserControl)screenshotRoot.CurrentMainView;
          },
          null,
          "Settings → Share",
          CaptureDefault)
      };

      // ── Run all screenshots ────────────────────────────────────────────────
      var failures = 0;

      try
      {
        LogScreenshot("Output folder: " + outputFolder);
        Directory.CreateDirectory(outputFolder);

        // Set before VPNApp.Init, so it is in force for everything Init and the captures do.
        SettingsManager.SuppressPersistence = true;

        // Unlike InitAndStart, this passes the full version string, build 0 and empty link
        // strings.
        VPNApp.Init("Ralmelix", GetType().Assembly.GetName().Version!.ToString(), 0,
            LOCAL_SERVICE_NAME, LOCAL_SERVICE_FILENAME, DEFAULT_LOCAL_SERVICE_PORT,
            "Ralmelix", "", "");

        // Sign in with the screenshot account before capturing, so the main window
        // screenshots show a populated server list.
        if (attemptLogin)
        {
          var detectTask = ConfigureApiDomainsAsync();
          AwaitTask(detectTask);
          // Status is checked before Result because reading Result on a faulted or cancelled task
          // throws.
          if (detectTask.Status != TaskStatus.RanToCompletion || !detectTask.Result)
          {
            LogScreenshot("API detection failed (non-fatal); screenshot account sign-in will be skipped");
          }
          else
          {
            var loginTask = VPNApp.AccountManager!.Login(screenshotEmail!, screenshotPassword!);
            AwaitTask(loginTask);
            if (loginTask.Status == TaskStatus.RanToCompletion && loginTask.Result)
            {
              LogScreenshot("Signed in with screenshot account for a populated server list");
            }
            else
            {
              LogScreenshot("Screenshot account sign-in failed (non-fatal); main_window will show an empty server list");
            }
          }
        }

        // Each capture runs in its own try, so one failure is counted and logged while the rest
        // still run.
        foreach ((var file, var open, var preCapture, var label, var capture) in captures)
        {
          var path = Path.Combine(outputFolder, file);
          try
          {
            var view = open();
            preCapture?.Invoke(view);
            capture(view, path);
            LogScreenshot($"Saved: {path}  ({label})");
          }
          catch (Exception ex)
          {
            failures++;
            LogScreenshot($"FAILED: {path} ({label}): {ex.GetType().Name}: {ex.Message}");
          }
        }

        LogScreenshot(failures == 0 ? "All screenshots captured successfully." : $"{failures} of {captures.Count} screenshot(s) failed.");
      }
      catch (Exception ex)
      {
        // A failure outside the loop counts as one more failure, so the exit code becomes 1.
        failures++;
        LogScreenshot($"FATAL: {ex.GetType().Name}: {ex.Message}");
      }

      // For example, 2 failed captures out of 12 give exit code 1; only zero failures give 0.
      return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Writes to standard error, so the output stays separate from stdout.
    /// </summary>
    private static void LogScreenshot(string message)
    {
      System.Console.Error.WriteLine("[Screenshot] " + message);
    }

    /// <summary>
    /// Runs <paramref name="task"/> to completion on a nested dispatcher frame so the WPF
    /// dispatcher stays pumped while we wait for I/O.
    /// Background faults are logged and otherwise ignored.
    /// </summary>
    internal static void AwaitTask(Task task)
    {
      // PushFrame pumps dispatcher messages until the continuation, which runs on the current
      // synchronisation context, clears frame.Continue. This requires calling from the dispatcher
      // thread. A cancelled task has no Exception, so it is not logged.
      var frame = new DispatcherFrame();
      // Resume on the current synchronization context to end the nested frame.
      task.ContinueWith(_ => frame.Continue = false,
        TaskScheduler.FromCurrentSynchronizationContext());
      Dispatcher.PushFrame(frame);

      if (task.Exception != null)
      {
        LogScreenshot("Background fetch failed (non-fatal): " + task.Exception.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Runs a nested dispatcher frame until <paramref name="condition"/> returns true or the
    /// timeout elapses. Unlike <see cref="AwaitTask"/>, this polls on a timer so it can stop the
    /// frame the instant the condition flips without waiting for any task to complete.
    /// </summary>
    internal static void WaitForCondition(Func<bool> condition, double timeoutSeconds = 3)
    {
      // Returns at once when the condition already holds, so no timer or frame is created.
      if (condition())
        return;

      var frame = new DispatcherFrame();
      var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
      // Polls every 50 ms at Background priority; with the default 3 seconds that is about 60
      // ticks at most, and the deadline can overshoot by up to one interval.
      var pollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
      {
        Interval = TimeSpan.FromMilliseconds(50)
      };
      pollTimer.Tick += (_, _) =>
      {
        if (condition() || DateTime.UtcNow >= deadline)
        {
          pollTimer.Stop();
          frame.Continue = false;
        }
      };
      pollTimer.Start();
      Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// A domain counts as served when GetAppConfig returns a non-null config. The same probe is
    /// passed for both candidate lists, and the detected result is applied through
    /// VPNApp.SetAPIUrls.
    /// </summary>
    internal static Task<bool> ConfigureApiDomainsAsync()
    {
      // Found as the program's start finds it (VmSplash.DetectAPI): RALMELIX_API_URL, or the stored list and the
      // carrier lists. A domain that returns an app config serves.
      async Task<ApiDomainDiscovery.ProbeOutcome> Probe(string domain) =>
        await APIServer.GetAppConfig(domain) != null ? ApiDomainDiscovery.ProbeOutcome.Served : ApiDomainDiscovery.ProbeOutcome.Failed;
      return new ApiDomainDiscovery(null, null).DetectAsync(Probe, Probe, VPNApp.SetAPIUrls);
    }
  }
}
