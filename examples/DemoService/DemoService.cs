/*
 * A small Windows service, the data of the ServiceInstallHost example: its installer declares the
 * service DemoService, run under a user account, which installutil registers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DemoService
{
    public class DemoService : ServiceBase
    {
        public DemoService()
        {
            ServiceName = "DemoService";
        }

        static void Main()
        {
            Run(new DemoService());
        }
    }

    [RunInstaller(true)]
    public class DemoServiceInstaller : Installer
    {
        public DemoServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.User });
            Installers.Add(new ServiceInstaller { ServiceName = "DemoService" });
        }
    }
}
