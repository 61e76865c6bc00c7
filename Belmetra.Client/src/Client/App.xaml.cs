/*
 * Starts the WPF client as a single instance: a later launch forwards its command line to the
 * first process and shuts down, and the first process routes those arguments to the main window as
 * a search or a settings request. Startup parses flags, redirects console output into LogModel,
 * reads the policy, and then branches. In fat client mode it starts a local IndexService and
 * points the server URL at its loopback port. In thin client mode it creates the window only after
 * a connection check calls back. Static properties hold flags and services read elsewhere, and
 * OnExit stops the index and shuts down the helper services.
 */
using belmetra_base;
using Belmetra.Client;
using Belmetra.Client.Log;
using Belmetra.Client.Policies;
using Belmetra.Client.Update;
using Belmetra.Client.Webview;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using static belmetra_base.BelmetraIpc;

namespace Belmetra.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);

        /// <summary>
        /// Built from the full argument array, whose first element is the executable path.
        /// </summary>
        internal static BelmetraParams SearchParams { get; private set; }

        public static bool Minimize { get; set; }
        public static bool EnableLog { get; private set; } = true;
        public static bool Debug { get; private set; }

        /// <summary>
        /// Because this property is named Console, the framework console has to be written as
        /// System.Console inside this class, as OnStartup does.
        /// </summary>
        public static bool Console { get; private set; }

        public static bool ClearCache { get; set; }
        public static bool ForceSoftwareRendering { get; private set; }

        public static int RenderingTier { get; private set; }

        private BelmetraIpc belmetraIpc = new BelmetraIpc();

        public static IndexService IndexService { get; private set; }

        public static UpdateManager UpdateManager { get; private set; }

        public static string ClientToken { get; private set; }

        /// <summary>
        /// Null until a window is created, in OnStartup for the fat client or in the connection
        /// check callback for the thin client; the null-conditional calls in OnInstanceInvoked
        /// cover that gap.
        /// </summary>
        static private MainWindow mainWindow { get; set; }

        public static bool InWizard { get; private set; }

        public static Belmetra.Client.Policies.Policy Policy { get; private set; }

        public static Belmetra.Client.Log.LogModel LogModel { get; private set; }
        public static String Token { get; private set; }

        /// <summary>
        /// Kept so that OnExit can dispose it after this process has claimed the instance name.
        /// </summary>
        static SingleInstanceManager? _singleInstance;
        public App()
        {
            var args = System.Environment.GetCommandLineArgs();
            SearchParams = new BelmetraParams(args);

            // Flags match by prefix and ignore case, so both --DEBUG and --debug=1 set Debug;
            // nothing here clears a flag once it is set.
            foreach (var arg in args)
            {
                if (arg.StartsWith("--minimize", StringComparison.OrdinalIgnoreCase))
                {
                    Minimize = true;
                }

                if (arg.StartsWith("--debug", StringComparison.OrdinalIgnoreCase))
                {
                    Debug = true;
                }

                if (arg.StartsWith("--console", StringComparison.OrdinalIgnoreCase))
                {
                    Console = true;
                }
            }

            // The constructor runs before OnStartup, so these flags are already set when
            // BeforeInitializeComponents reads Debug and Console.
            Logger.Info($"Starting with parameters " + SearchParams?.ToString());
        }

        public void OnInstanceInvoked(string[] args)
        {
            // With --minimize dropped, a second launch that carries that flag builds the same
            // params as one without it before they reach the open window.
            var newParams = new BelmetraParams(args.Where(a => !a.StartsWith("--minimize", StringComparison.OrdinalIgnoreCase)).ToArray());
            Logger.Info($"OnInstanceInvoked with params" + newParams?.ToString());

            // A command takes precedence over a search; commands other than "settings" are
            // ignored, and so is a launch forwarded before the thin client's window exists.
            if (!string.IsNullOrEmpty(newParams.Command))
            {
                if (newParams.Command == "settings")
                {
                    mainWindow?.ShowSettings();
                }
            }
            else
            {
                mainWindow?.Query(newParams);
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            Token = Belmetra.Client.Base.GenerateRandomString(10);
            // Created before the single-instance check because the console captures and
            // IndexService later attach their log events to it.
            LogModel = new Belmetra.Client.Log.LogModel();

            Logger.Info("OnStartup");

            _singleInstance = new SingleInstanceManager("belmetra_InstanceIPC");
            _singleInstance.InstanceInvoked += OnInstanceInvoked;



            // When another process already holds the instance name, this one only forwards its
            // arguments, such as a search, and shuts down before any log redirection or index
            // startup.
            if (!_singleInstance.TryClaimFirstInstance())
            {
                Logger.Info($"Additional instance is shutting down, forwarding args");
                _singleInstance.ForwardToFirstInstance(System.Environment.GetCommandLineArgs());
                System.Windows.Application.Current.Shutdown();
                return; // Prevents further execution.
            }


            // 0x3FF is the highest level available to applications, so the system asks this
            // process to shut down before processes at lower levels.
            if (!SetProcessShutdownParameters(0x3FF, 0))
            {
                int code = Marshal.GetLastWin32Error();
                // This runs before the capture below is installed, so it reaches only the original
                // standard output and not LogModel.
                System.Console.WriteLine($"Failed to set shutdown parameters. Error code: {code}");
            }
            System.Console.WriteLine("============================================== On Startup ==============================================");


            // From here on, console output becomes Info entries and error output becomes Error
            // entries in LogModel.
            var logger = new ConsoleCapture(System.Console.OpenStandardOutput(), LogLevel.Info);
            logger.LogEventHandler += LogModel.LogEvent;
            System.Console.SetOut(logger);

            var error = new ConsoleCapture(System.Console.OpenStandardError(), LogLevel.Error);
            error.LogEventHandler += LogModel.LogEvent;
            System.Console.SetError(error);

            // A policies file at this fixed path takes precedence; otherwise RegistryReader.Read
            // without a path supplies the policy.
            if (File.Exists("C:\\Users\\devuser\\source\\repos\\belmetra-enterprise\\belmetra\\policies.json"))
            {
                Policy = new RegistryReader().Read("C:\\Users\\devuser\\source\\repos\\belmetra-enterprise\\belmetra\\policies.json");
            }
            else
                Policy = new RegistryReader().Read();

            Logger.Info("Initalizing Belmetra Client");
            Logger.Info(GetSystemInfo());

            if (Base.IsFatClient())
            {
                UpdateManager.UpdateVersionIfNewer();
            }
            try
            {
                String version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                Logger.Info($"Found webview2 {version}");
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex)
            {
                Base.Critical("Unable to find webview2.", ex);
            }


            // The chosen mode is used only in the fat client branch; the thin client always opens
            // the search window.
            WizardMode wizard = Base.ShouldShowWizard() ? WizardMode.Wizard : WizardMode.SearchWindow;
            Logger.Info("Starting in wizard mode " + wizard);

            // Must run before the fat client branch below, which calls IndexService.getPort and
            // would otherwise find IndexService null.
            BeforeInitializeComponents();


            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                DumpUncaught(args.ExceptionObject);
            };

            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                DumpUncaught(args.Exception);

                // Prevent default process kill
                args.SetObserved();
            };


            Logger.Info("OnStartup");
            Logger.Info($"Starting with parameters " + SearchParams?.ToString());

            if (Base.IsFatClient())
            {
                Logger.Info("Starting in fat client mode wizard " + wizard);
                // Replaces the server URL set in BeforeInitializeComponents with a form that has
                // no trailing slash, which matches the address given to the window.
                Base.SetServerUrl($"http://127.0.0.1:{IndexService.getPort()}");
                mainWindow = new MainWindow($"http://127.0.0.1:{IndexService.getPort()}", wizard, LogModel);
                System.Windows.Application.Current.MainWindow = mainWindow;

                // The window is built before the index starts so that StartIndex can receive it,
                // and UpdateManager is created last from the running index.
                IndexService.LogEventHandler += LogModel.LogEvent;
                LogModel.IndexService = IndexService;
                IndexService.StartIndex(mainWindow);
                UpdateManager = new UpdateManager(IndexService);
            }
            else
            {
                Logger.Info("Starting in thin client mode");
                // The connection check runs off the UI thread, so OnStartup returns without a
                // window, and mainWindow stays null until the callback runs.
                Task.Run(() =>
                {
                    ConnectionChecker.CheckConnection(() =>
                    {
                        mainWindow = new MainWindow(Base.GetServerUrl(), WizardMode.SearchWindow, LogModel);
                        System.Windows.Application.Current.MainWindow = mainWindow;
                    });

                });
            }
            // Runs right away in both modes and does not wait for the thin client connection.
            AfterInitializeComponents();
        }

        private static void DumpUncaught(object e)
        {
            try
            {
                // One file per process id: process 4242, for example, writes
                // unhandled_AppDomain4242.error.txt, and append mode collects every uncaught
                // exception of that process in the same file.
                string filePath = Path.Combine(Base.GetPaths().dataPath, "log", "error", $"unhandled_AppDomain{Environment.ProcessId}.error.txt");
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine("Unhandled exception in AppDomain: " + e.ToString());
                    writer.WriteLine("Time: " + DateTime.Now.ToString());
                    writer.WriteLine("Process ID: " + Environment.ProcessId.ToString());
                }Logger.Info("Unhandled exception in AppDomain: " + e.ToString());
            }
            catch (Exception x)
            {
                // Failures here are only logged, so the handlers that call this never throw from
                // the dump itself.
                Logger.Error("Error writing unhandled exception to file", x);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("OnExit");
            Base.SetIndexPort(-1);
            // IndexService exists only in fat client mode, hence the null check.
            if (IndexService != null)
                IndexService.Stop();
            ItemOperations.OnExit();
            Belmetra.Client.Operations.TooltipMenuOperations.OnExit();
            // The cache is cleared only if some code set ClearCache during the run, because the
            // flag starts false.
            if (ClearCache)
            {
                Belmetra.Client.Webview.WebViewOperations.ClearCache();
            }

            CookieManager.Shutdown();

            _singleInstance?.Dispose();

            base.OnExit(e);
        }


        private void BeforeInitializeComponents()
        {

            // only start index here if we run in fat client mode locally
            if (Base.IsFatClient())
            {
                try
                {
                    // Extra index output is requested when either --debug or --console was given.
                    IndexService = new IndexService(Debug || Console);
                    Base.SetServerUrl($"http://127.0.0.1:{IndexService.getPort()}/");
                }
                catch (Exception ex)
                {
                    // On failure the process exits at once with code -1, so later fat client code
                    // can assume IndexService is set.
                    MessageBox.Show("Unable to start Belmetra\n" + ex, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Yes);
                    Environment.Exit(-1);
                }
            }
        }

        private void AfterInitializeComponents()
        {
            if (Base.IsFatClient())
            {
                IndexService.StartPreview(1000);
                IndexService.StartProcessor(1000);
            }

            try
            {
                // The version comes from the assembly that contains UpdateManager; any failure is
                // logged, not thrown.
                var version = typeof(UpdateManager).Assembly.GetName().Version;
                Logger.Info($"Starting Belmetra {version}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting version ", ex);
            }
        }

        public static bool IsDebug()
        {
            return Debug;
        }

        /// <summary>
        /// Each WMI probe sits in its own try, so one failing query leaves the rest of the report
        /// intact; the outer catch appends its error to whatever was already gathered.
        /// </summary>
        private static string GetSystemInfo()
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("========== System Information ==========");
                sb.AppendLine($"OS: {Environment.OSVersion.VersionString}");
                sb.AppendLine($"Machine Name: {Environment.MachineName}");
                sb.AppendLine($"User: {Environment.UserDomainName}\\{Environment.UserName}");
                sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
                sb.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");

                // CPU info
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                    {
                        // Only the first processor object is reported; the break skips any further
                        // sockets.
                        foreach (var obj in searcher.Get())
                        {
                            sb.AppendLine($"CPU: {obj["Name"]}");
                            sb.AppendLine($"CPU Cores: {obj["NumberOfCores"]} physical, {obj["NumberOfLogicalProcessors"]} logical");
                            sb.AppendLine($"CPU Max Speed: {obj["MaxClockSpeed"]} MHz");
                            break;
                        }
                    }
                }
                catch (Exception) { sb.AppendLine($"CPU Cores: {Environment.ProcessorCount}"); }

                sb.AppendLine($"CLR Version: {Environment.Version}");
                sb.AppendLine($"Working Set: {Base.FormatSize(Environment.WorkingSet)}");

                // Memory info
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                    {
                        foreach (var obj in searcher.Get())
                        {
                            // WMI reports these sizes in kilobytes, so they are scaled to bytes
                            // for FormatSize: 16,777,216 KB, for example, becomes 17,179,869,184
                            // bytes.
                            long total = Convert.ToInt64(obj["TotalVisibleMemorySize"]) * 1024;
                            long free = Convert.ToInt64(obj["FreePhysicalMemory"]) * 1024;
                            sb.AppendLine($"Total Physical Memory: {Base.FormatSize(total)}");
                            sb.AppendLine($"Available Physical Memory: {Base.FormatSize(free)}");
                            break;
                        }
                    }
                }
                catch (Exception) { }

                sb.AppendLine("=========================================");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error collecting system info: {ex.Message}");
            }
            return sb.ToString();
        }
    }
}
