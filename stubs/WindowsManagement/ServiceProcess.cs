// Stand-in for the Windows service manager (System.ServiceProcess), holding only what
// SdkTbtController calls. A service is a file in <WMI_REPOSITORY>/root/cimv2/Win32_Service/, named
// by the service and holding its status, Running or Stopped.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        private ServiceControllerStatus? _status;

        // As on Windows, the status is read once and kept until Refresh.
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                {
                    _status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
                }
                return _status.Value;
            }
        }

        public void Refresh()
        {
            _status = null;
        }

        private string StatusFile
        {
            get
            {
                return Repository.Folder("root", "cimv2", "Win32_Service", ServiceName);
            }
        }

        public static ServiceController[] GetServices()
        {
            string folder = Repository.Folder("root", "cimv2", "Win32_Service");
            if (!Directory.Exists(folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        /// <summary>
        /// Sets Running at once, where Windows passes through StartPending and throws
        /// InvalidOperationException when the service cannot start.
        /// </summary>
        public void Start()
        {
            File.WriteAllText(StatusFile, "Running");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var waited = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                Refresh();
                if (waited.Elapsed > timeout)
                {
                    // Throws System.TimeoutException, where System.ServiceProcess throws its own
                    // TimeoutException type.
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }
    }
}
