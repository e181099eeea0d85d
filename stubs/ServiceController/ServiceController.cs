// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager), used by UP_OnLine (004)
// on this machine, where Mono's ServiceController throws NotImplementedException. It drives services run by Debian's
// mono-service: services.xml (its path is built into this assembly) names the program and the lock file of each
// service, and a name it lacks is not installed, as on Windows. Start runs mono-service; stop, pause and continue send
// SIGTERM, SIGUSR1 and SIGUSR2 to the pid of the lock file; a marker file beside the lock file says paused. mono-service
// writes the lock file before it starts the service and catches the signals once it has started it: until then the
// service is start pending and takes no control (a signal would end it).
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        private string m_Exe;
        private string m_Lock;

        public ServiceController(string name)
        {
            ServiceName = name;
            string Registry = typeof(ServiceController).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Registry").Value;
            XmlDocument Services = new XmlDocument();
            Services.Load(Registry);
            XmlElement Service = Services.DocumentElement.SelectNodes("Service").Cast<XmlElement>().FirstOrDefault(s => string.Compare(s.GetAttribute("name"), name, true) == 0);
            if (Service != null)
            {
                m_Exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Registry), Service.GetAttribute("exe")));
                m_Lock = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Registry), Service.GetAttribute("lock")));
            }
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (m_Exe == null)
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                string Pid = RunningPid();
                if (Pid == null)
                    return ServiceControllerStatus.Stopped;
                string Caught = File.ReadAllLines("/proc/" + Pid + "/status").FirstOrDefault(l => l.StartsWith("SigCgt:"));
                if (Caught == null || (Convert.ToUInt64(Caught.Substring(7).Trim(), 16) & (1UL << 9)) == 0)
                    return ServiceControllerStatus.StartPending;
                return File.Exists(m_Lock + ".paused") ? ServiceControllerStatus.Paused : ServiceControllerStatus.Running;
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.");
            if (!File.Exists(m_Exe))
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.': " + m_Exe + " not found.");
            // mono-service refuses to start while the lock file of a service that ended without removing it is there
            File.Delete(m_Lock);
            File.Delete(m_Lock + ".paused");
            Directory.CreateDirectory(Path.GetDirectoryName(m_Lock));
            using (Process MonoService = Process.Start(new ProcessStartInfo("mono-service", "-l:\"" + m_Lock + "\" -d:\"" + Path.GetDirectoryName(m_Exe) + "\" -n:" + ServiceName + " \"" + m_Exe + "\"") { UseShellExecute = false }))
                MonoService.WaitForExit();
        }

        public void Stop()
        {
            Signal("TERM", ServiceControllerStatus.Stopped, "stop");
            File.Delete(m_Lock + ".paused");
        }

        public void Pause()
        {
            Signal("USR1", ServiceControllerStatus.Paused, "pause");
            File.WriteAllText(m_Lock + ".paused", "");
        }

        public void Continue()
        {
            Signal("USR2", ServiceControllerStatus.Running, "continue");
            File.Delete(m_Lock + ".paused");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime Until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= Until)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        // The pid of the lock file when that process is alive
        private string RunningPid()
        {
            string Pid = File.Exists(m_Lock) ? File.ReadAllText(m_Lock).Trim() : "";
            return Pid.Length > 0 && Directory.Exists("/proc/" + Pid) ? Pid : null;
        }

        // Sends the signal to a running or paused service; otherwise (or already in the status) it is refused as on Windows
        private void Signal(string SignalName, ServiceControllerStatus Unless, string Action)
        {
            ServiceControllerStatus Current = Status;
            string Pid = (Current == ServiceControllerStatus.Running || Current == ServiceControllerStatus.Paused) && Current != Unless ? RunningPid() : null;
            if (Pid == null)
                throw new InvalidOperationException("Cannot " + Action + " service " + ServiceName + " on computer '.'.");
            using (Process Kill = Process.Start(new ProcessStartInfo("kill", "-" + SignalName + " " + Pid) { UseShellExecute = false }))
                Kill.WaitForExit();
        }
    }
}
