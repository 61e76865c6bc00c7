/*
 * Runs the local index API and the index, preview and processor child processes on loopback ports.
 * The constructor picks the three ports once, then StartIndex creates the API and the index
 * process. StartPreview and StartProcessor come after it, because each passes the indexServiceApi
 * field that StartIndex assigns. Log events from every child process are re-raised through one
 * event. Stop shuts all four down, and GetStack asks a chosen service for a text dump over HTTP.
 * In debug mode (App.IsDebug) the ports are fixed and no child process is started, so only the API
 * runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Belmetra.Client
{
    /// <summary>
    /// Owns the local index API and the index, preview and processor child processes and their
    /// loopback ports.
    /// </summary>
    public class IndexService
    {
        public event EventHandler<Belmetra.Client.Log.LogEvent> LogEventHandler;
        private IndexServiceApi indexServiceApi;
        private ProcessControl indexService;
        private ProcessControl previewService;
        private ProcessControl processService;
        /// <summary>
        /// Passed unchanged to every ProcessControl; App supplies Debug || Console.
        /// </summary>
        private readonly bool showWindow;
        private readonly object previewLock = new object();
        private readonly object processLock = new object();
        /// <summary>
        /// These defaults never survive construction, because the constructor always calls
        /// GetTcpPorts and both of its branches overwrite all three.
        /// </summary>
        private int indexPort = 7575;
        private int previewPort = 7576;
        private int processPort = 7577;
        public IndexService(bool showWindow)
        {
            // Times only the port search, which binds three sockets.
            var stopwatch = Stopwatch.StartNew();
            GetTcpPorts();
            Console.WriteLine("got port after " + stopwatch.Elapsed);
            this.showWindow = showWindow;
        }


        /// <summary>
        /// Kills any process named belmetra or preview whose company name matches; if its module
        /// info can't be read, the exception is swallowed and the process is skipped.
        /// </summary>
        internal void killExisting()
        {
            Process[] allProcesses = Process.GetProcesses();

            foreach (Process p in allProcesses)
            {
                try
                {
                    // ProcessName has no extension, and Equals here is exact and case-sensitive.
                    if (p.ProcessName.Equals("belmetra") || p.ProcessName.Equals("preview"))
                    {
                        // Reading MainModule can throw for processes this one may not inspect;
                        // such a process falls to the empty catch and is skipped.
                        if (p.MainModule != null && p.MainModule.FileVersionInfo != null)
                        {
                            var m = p.MainModule.FileVersionInfo;
                            if (m.CompanyName != null)
                            {
                                if (m.CompanyName.Contains("Melridor") || m.CompanyName.Contains("Adoptium") || m.CompanyName.Contains("Belmetra"))
                                {
                                    p.Kill();
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// indexServiceApi is assigned even in debug mode, so the later preview and processor
        /// starts always receive a non-null API after this call.
        /// </summary>
        public void StartIndex(MainWindow mainWindow)
        {
            Console.WriteLine("starting index service");
            this.indexServiceApi = new IndexServiceApi(mainWindow, indexPort);
            this.indexServiceApi.Start();

            if (!App.IsDebug())
            {
                indexService = new ProcessControl("start", indexServiceApi, indexPort, previewPort, processPort, showWindow, false, Belmetra.Client.Log.LogEventType.Index);
                indexService.LogEventHandler += ProcessControl_LogEventHandler;
                indexService.Start();
                // Published only after the process starts; OnExit resets it to -1.
                Base.SetIndexPort(indexPort);
            }
        }

        public void StartPreview(int delay)
        {
            // A later call restarts the existing service at once with no delay and no new thread.
            if (previewService != null)
            {
                previewService.Start();
                return;
            }
            if (!App.IsDebug())
            {
                Console.WriteLine("starting preview service");
                // Background, so the delayed start never keeps the application alive at exit.
                new Thread(new ThreadStart(delegate
                   {
                       // The check and the start run under one lock, so two calls close together
                       // create one service.
                       lock (previewLock)
                       if (previewService == null)
                       {

                           // The sleep is inside the lock. With delay 1000, a second call made
                           // during that second blocks, then finds previewService set and does
                           // nothing.
                           Thread.Sleep(delay);
                           // Index port 0 is passed here, whereas the index process gets its real
                           // port.
                           previewService = new ProcessControl("start-preview", indexServiceApi, 0, previewPort, processPort, showWindow, true, Belmetra.Client.Log.LogEventType.Preview);
                           previewService.LogEventHandler += ProcessControl_LogEventHandler;
                           Console.WriteLine("starting preview service 2");
                           previewService.Start();
                       }

                   }))
                { IsBackground = true, Priority = ThreadPriority.Highest }.Start();
            }
        }

        public void StartProcessor(int delay)
        {

            // Same pattern as StartPreview: restart if it exists, else create once after the delay
            // on a background thread.
            if (processService != null)
            {
                processService.Start();
                return;
            }
            if (!App.IsDebug())
            {
                Console.WriteLine("starting processor service");
                new Thread(new ThreadStart(delegate
                {
                    lock (processLock)
                    if (processService == null)
                    {
                        Thread.Sleep(delay);
                        // The processor is given processPort as both of its ports.
                        processService = new ProcessControl("start-processor", indexServiceApi, 0, processPort, processPort, showWindow, true, Belmetra.Client.Log.LogEventType.Process);
                        processService.LogEventHandler += ProcessControl_LogEventHandler;
                        Console.WriteLine("starting processor service 2");
                        processService.Start();
                    }

                }))
                { IsBackground = true, Priority = ThreadPriority.Highest }.Start();
            }
        }

        /// <summary>
        /// Re-raises with this as sender, so one subscription receives events from the index,
        /// preview and processor processes alike.
        /// </summary>
        private void ProcessControl_LogEventHandler(object sender, Belmetra.Client.Log.LogEvent e)
        {
            LogEventHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Each listener binds port 0 so the OS assigns a free loopback port. All three stay open
        /// until every port is read, so no two can be the same, but they are freed before the
        /// services bind and could be taken by something else in between.
        /// </summary>
        internal void GetTcpPorts()
        {
            if (!App.IsDebug())
            {
                TcpListener indexListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                indexListener.Start();
                // The port is read only after Start, since port 0 is resolved when the socket
                // binds.
                indexPort = ((System.Net.IPEndPoint)indexListener.LocalEndpoint).Port;
                TcpListener previewListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                previewListener.Start();
                previewPort = ((System.Net.IPEndPoint)previewListener.LocalEndpoint).Port;
                TcpListener processListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                processListener.Start();
                processPort = ((System.Net.IPEndPoint)processListener.LocalEndpoint).Port;
                // Stopped only after all three reads, so while they were read no port could be
                // handed out twice.
                indexListener.Stop();
                previewListener.Stop();
                processListener.Stop();
            }
            else
            {
                // In debug mode the ports are fixed, and preview and processor share 7576.
                indexPort = 8080;
                previewPort = 7576;
                processPort = 7576;
            }
        }

        /// <summary>
        /// Returns the index API port, which App builds the server URL from.
        /// </summary>
        public int getPort()
        {
            return indexPort;
        }

        /// <summary>
        /// Each stop is wrapped on its own, so one failure doesn't prevent the others from
        /// stopping.
        /// </summary>
        public void Stop()
        {

            // Order: index process, then its API, then preview, then processor.
            try
            {
                if (indexService != null)
                    this.indexService.Stop();
            }
            catch (Exception) { }
            try
            {
                if (indexServiceApi != null)
                    this.indexServiceApi.Stop();
            }
            catch (Exception) { }
            try
            {
                if (previewService != null)
                    this.previewService.Stop();
            }
            catch (Exception) { }
            try
            {
                if (processService != null)
                    this.processService.Stop();
            }
            catch (Exception) { }
        }

        internal async Task<string> GetStack(ServiceType type)
        {
            using (var client = new HttpClient())
            {
                int port = indexPort;
                if (type == ServiceType.Preview)
                {
                    port = previewPort;
                }
                else if (type == ServiceType.Process)
                {
                    port = processPort;
                }
                // localhost is used here while the services were given loopback ports, so name
                // resolution decides which address is tried.
                client.BaseAddress = new Uri("http://localhost:" + port);
                client.DefaultRequestHeaders.Accept.Clear();
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("text/plain"));
                // Awaited, so the calling thread is not blocked while the service answers.
                var response = await client.GetAsync("/api/s");
                string s;
                if (response.IsSuccessStatusCode)
                {
                    s = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    s = "error";
                }

                return s;
            }

        }

        /// <summary>
        /// Needs previewService to exist, that is, StartPreview's delayed thread must already have
        /// created it; otherwise the call dereferences null.
        /// </summary>
        internal void RestartPreview()
        {
            Logger.Info("Restarting preview");
            if (!App.IsDebug())
            {
                previewService.Restart();
            }
        }

        /// <summary>
        /// Same requirement as RestartPreview, for the processor service.
        /// </summary>
        internal void RestartProcess()
        {
            Logger.Info("Restarting process");
            if (!App.IsDebug())
            {
                processService.Restart();
            }
        }

        /// <summary>
        /// Chooses which stored port GetStack contacts.
        /// </summary>
        public enum ServiceType
        {
            Index, Preview, Process

        }
    }
}
