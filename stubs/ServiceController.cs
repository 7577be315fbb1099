// Stand-in for the Windows service control manager, which can't be had here: Mono's
// System.ServiceProcess.ServiceController throws NotImplementedException on Linux. Compiled into
// pelviVan.exe when the build is not on Windows, it takes precedence over the imported class.
// The one service, "dalledex", is installed when dalledex.exe stands beside pelviVan.exe; it runs
// under mono-service with the lock file dalledex.lock in that folder, as the README starts it.
namespace pelviVan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Threading;

    public class ServiceController : IDisposable
    {
        private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            return File.Exists(Path.Combine(folder, "dalledex.exe")) ?
                new[] { new ServiceController("dalledex") } : new ServiceController[0];
        }

        private string LockFile
        {
            get { return Path.Combine(folder, ServiceName + ".lock"); }
        }

        /// <summary>The pid in the lock file when that process lives and runs this service, otherwise 0.</summary>
        private int Pid
        {
            get
            {
                try
                {
                    int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                    return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(ServiceName + ".exe") ? pid : 0;
                }
                catch (Exception ex) when (ex is IOException || ex is FormatException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Running once mono-service catches SIGTERM, which it starts to do when the service has
        /// started; a SIGTERM before that would end it without OnStop.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    string caught = File.ReadAllLines("/proc/" + Pid + "/status")
                        .First(line => line.StartsWith("SigCgt:")).Substring(7).Trim();
                    return (Convert.ToUInt64(caught, 16) & (1UL << 14)) != 0 ?
                        ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
                }
                catch (IOException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        /// <summary>Runs mono-service, which refuses to start while a lock file is left over.</summary>
        public void Start()
        {
            if (Pid == 0)
                File.Delete(LockFile);
            var start = new ProcessStartInfo("mono-service", string.Format("\"-l:{0}\" \"-d:{1}\" \"{2}\"",
                LockFile, folder, Path.Combine(folder, ServiceName + ".exe"))) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(start))
                p.WaitForExit();
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public void Stop()
        {
            int pid = Pid;
            if (pid != 0)
                kill(pid, 15);
        }

        /// <summary>Waits as long as it takes for the service to reach the status.</summary>
        public void WaitForStatus(ServiceControllerStatus status)
        {
            WaitForStatus(status, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            for (var waited = Stopwatch.StartNew(); Status != status; Thread.Sleep(100))
                if (waited.Elapsed > timeout)
                    throw new System.ServiceProcess.TimeoutException(ServiceName + " did not become " + status);
        }

        public void Refresh()
        {
        }

        public void Dispose()
        {
        }
    }
}
