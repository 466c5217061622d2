// Stand-in for the Windows service manager, which Mono does not implement (its Status throws
// NotImplementedException). Compiled into the tray only, where this class of namespace Localization
// takes precedence over System.ServiceProcess's. Each service's state is kept in memory: Stopped
// until Start, Running until Stop. Like the real class it is a Component, so callers can dispose it.
namespace Localization
{
    using System.Collections.Generic;
    using System.ServiceProcess;

    internal class ServiceController : System.ComponentModel.Component
    {
        private static readonly Dictionary<string, ServiceControllerStatus> states = new Dictionary<string, ServiceControllerStatus>();
        private readonly string key;

        public ServiceController(string name, string machineName)
        {
            key = machineName + "\\" + name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (states)
                {
                    ServiceControllerStatus status;
                    return states.TryGetValue(key, out status) ? status : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (states)
            {
                states[key] = status;
            }
        }
    }
}
