// A stand-in for the Windows service control manager (System.ServiceProcess), compiled into
// ConfigurationGrabber on builds that are not on Windows. A service's state is a file in the
// temporary folder, so it lasts between runs; there is no real service behind it.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;
        private readonly string _stateFile;

        public ServiceController(string name)
        {
            _name = name;
            _stateFile = Path.Combine(Path.GetTempPath(), name + ".service");
        }

        public ServiceControllerStatus Status => File.Exists(_stateFile)
            ? Enum.Parse<ServiceControllerStatus>(File.ReadAllText(_stateFile))
            : ServiceControllerStatus.Stopped;

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException($"Service {_name} did not reach {desiredStatus}.");
                }
                Threading.Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            if (Status != from)
            {
                throw new InvalidOperationException($"Service {_name} is {Status}, not {from}.");
            }
            File.WriteAllText(_stateFile, to.ToString());
        }
    }
}
