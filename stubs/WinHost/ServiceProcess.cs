// Stand-in for System.ServiceProcess (Mono throws NotImplementedException there): the members
// ShareFix calls, over the stand-in machine's services (see Machine.cs).
using System.Threading;
using WinHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4,
        ContinuePending = 5, PausePending = 6, Paused = 7,
    }

    public enum ServiceStartMode { Boot = 0, System = 1, Automatic = 2, Manual = 3, Disabled = 4 }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                Installed();
                // Only Running or Stopped here, whatever the service does; the real
                // ServiceController can also report the pending and paused states.
                return Machine.IsRunning(_name) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            int error = Machine.StartService(_name);
            Installed();
            if (error != 0) throw new InvalidOperationException("Cannot start service " + _name + " on computer '.'. (error " + error + ")");
        }

        public void Stop()
        {
            int error = Machine.StopService(_name);
            Installed();
            if (error != 0) throw new InvalidOperationException("Cannot stop " + _name + " service on computer '.'. (error " + error + ")");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private void Installed()
        {
            if (!Machine.StartType(_name).HasValue) throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
