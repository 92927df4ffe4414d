/*
 * Stand-in for the Windows service control manager's client, which this machine lacks: Mono's own
 * ServiceController.GetServices throws NotImplementedException here. Built as an assembly named
 * System.ServiceProcess and placed in a program's folder, where Mono loads it before its own, it
 * holds only what the project calls. It lists the services registered under
 * HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services, the store that the installutil stand-in
 * writes (Mono keeps those key names in lower case).
 */
namespace System.ServiceProcess
{
    using Microsoft.Win32;

    public class ServiceController
    {
        private readonly string serviceName;

        private ServiceController(string serviceName)
        {
            this.serviceName = serviceName;
        }

        public string ServiceName
        {
            get { return serviceName; }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                return Array.ConvertAll(services.GetSubKeyNames(), name => new ServiceController(name));
            }
        }
    }
}
