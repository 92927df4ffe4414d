/*
 * Runs the ServiceInstallUtil custom action end to end and checks the pass result, the service's
 * ObjectName registry value and the log. Run builds a package with one ServiceInstallUtil row for
 * DemoService and opens a session with account and folder properties. It optionally sets component
 * states and runs one install or remove pass through Host. Tests that reinstall, remove or roll
 * back call Run twice, so the second pass finds the registration the first left. The constructor
 * and Dispose delete the service's registry key, so each test starts and ends without it. The
 * ServiceInstallUtilOperations instance reads that state and is also tested directly through its
 * argument builders and message writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenriren.MSI;
using Microsoft.Win32;
using ServiceInstallHost;
using ServiceInstallUtil;
using Xunit;

namespace Toolkit.Tests
{
    /// <summary>
    /// Runs the ServiceInstallUtil custom action through the host example on a package whose
    /// ServiceInstallUtil table names DemoService, copied into a folder of its own.
    /// </summary>
    public class ServiceInstallUtilTests : IDisposable
    {
        /// <summary>
        /// Registry key where Windows keeps the service's configuration; its ObjectName value holds
        /// the account.
        /// </summary>
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\DemoService";
        private readonly string dir = TempFolder.Create();
        /// <summary>
        /// Ends with a directory separator, so serviceDir plus a file name forms a path.
        /// </summary>
        private readonly string serviceDir;
        private readonly ServiceInstallUtilOperations operations;
        /// <summary>
        /// Collects, in order, every message the operations object writes.
        /// </summary>
        private readonly Lines messages = new Lines();
        private string log;

        private class Lines : List<string>, CAFrameworkNS.ILogger
        {
            public void log(string message) { Add(message); }
        }

        public ServiceInstallUtilTests()
        {
            // A static setting, so it applies process-wide and not just to this instance.
            ServiceInstallUtilDeclarations.InstallutilName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installutil", "installutil.exe");
            // false means no exception when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            serviceDir = Path.Combine(dir, "service") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(serviceDir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoService.exe"), serviceDir + "DemoService.exe");
            operations = new ServiceInstallUtilOperations(messages);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        /// <summary>
        /// One pass of the installer on a package whose row names the service file serviceFile.
        /// With setStates false the components keep the states the properties give them.
        /// </summary>
        private MSIError Run(bool install, bool rollback = false, bool setStates = true, string serviceFile = "DemoService.exe", params string[] properties)
        {
            // The row's account and password are bracketed property references resolved from
            // SVCUSER and SVCPASSWORD, and ServicePathToFile holds the property name SVCDIR, whose
            // value is the service folder.
            string package = Package.Build(dir, "-i", Package.Schema("ServiceInstallUtil"), "-q",
                "INSERT INTO `ServiceInstallUtil` (`Component`, `ServiceUsername`, `ServicePassword`, `ServicePathToFile`, `ServiceFileName`, `ServiceName`) "
                + "VALUES ('DemoComponent', '[SVCUSER]', '[SVCPASSWORD]', 'SVCDIR', '" + serviceFile + "', 'DemoService')");
            log = Path.Combine(dir, "install.log");
            // The extra properties follow the defaults, and the tests that pass another SVCUSER
            // expect it to take effect.
            uint session = Host.Open(package, log, new[] { "SVCUSER=alice", "SVCPASSWORD=s3cret", "SVCDIR=" + serviceDir }.Concat(properties));
            try
            {
                if (setStates)
                    Host.SetComponentStates(session, install);
                return Host.RunPass(session, install, rollback);
            }
            finally
            {
                // The handle is closed even when the pass throws.
                Host.MsiCloseHandle(session);
            }
        }

        private string Account()
        {
            // Returns null when the key or value is absent, as the removal and failure tests
            // expect.
            return operations.GetRegistryKeyValuePlatform(ServiceKey, "ObjectName");
        }

        [Fact]
        public void InstallRegistersTheServiceUnderTheAccountAndHidesThePassword()
        {
            Assert.Equal(MSIError.Success, Run(true));
            // The account is registered with .\ in front of the SVCUSER value.
            Assert.Equal(@".\alice", Account());
            // The lookup by an upper-case name is expected to find the service despite the case
            // difference.
            Assert.True(operations.IsServiceInstalled("DEMOSERVICE"));

            string text = File.ReadAllText(log);
            // The password is expected masked both on the installutil command line and in the
            // logged contents, and its clear value must not appear.
            Assert.Contains("/password=\"******\"", text);
            Assert.Contains("Contents: '   password = *****'", text);
            Assert.Contains("Contents: '   username = .\\alice'", text);
            Assert.DoesNotContain("s3cret", text);
            Assert.False(File.Exists(serviceDir + "DemoService.InstallLog"));
        }

        [Fact]
        public void ReinstallUnregistersTheServiceFirst()
        {
            Run(true);
            Assert.Equal(MSIError.Success, Run(true, properties: "SVCUSER=bob"));
            Assert.Contains("Call Uninstall with parameters", File.ReadAllText(log));
            Assert.Equal(@".\bob", Account());
        }

        [Fact]
        public void RemoveUnregistersTheService()
        {
            Run(true);
            Assert.Equal(MSIError.Success, Run(false));
            Assert.Null(Account());
            Assert.False(operations.IsServiceInstalled("DemoService"));
        }

        [Fact]
        public void InstallRolledBackLeavesNoService()
        {
            Assert.Equal(MSIError.Success, Run(true, rollback: true));
            Assert.Contains("Uninstall service 'DemoService' on rollback", File.ReadAllText(log));
            Assert.Null(Account());
        }

        [Fact]
        public void RemoveRolledBackRegistersTheServiceAgain()
        {
            Run(true);
            Assert.Equal(MSIError.Success, Run(false, rollback: true, properties: "SVCUSER=carol"));
            Assert.Contains("Install service 'DemoService' on rollback", File.ReadAllText(log));
            Assert.Equal(@".\carol", Account());
        }

        [Fact]
        public void NoRowTakesPartWhileAnUpgradeRemovesTheProduct()
        {
            // With UPGRADINGPRODUCTCODE set the row is expected to be skipped, so the pass
            // succeeds without registering the service.
            Assert.Equal(MSIError.Success, Run(true, properties: "UPGRADINGPRODUCTCODE={00000000-0000-0000-0000-000000000001}"));
            Assert.Contains("UPGRADINGPRODUCTCODE = True", File.ReadAllText(log));
            Assert.Null(Account());
        }

        [Fact]
        public void AComponentThatStaysInstalledKeepsItsService()
        {
            Run(true);
            // With setStates false and Installed=1 the component stays installed with no action,
            // so the remove pass leaves the service registered.
            Assert.Equal(MSIError.Success, Run(false, setStates: false, properties: "Installed=1"));
            Assert.Contains("installed Local action Unknown", File.ReadAllText(log));
            Assert.Equal(@".\alice", Account());
        }

        [Fact]
        public void AFailingInstallutilEndsInInstallFailure()
        {
            // installutil fails on the missing file, and the failure is expected to become
            // InstallFailure with no service left behind.
            Assert.Equal(MSIError.InstallFailure, Run(true, serviceFile: "Missing.exe"));
            Assert.Contains("FATAL EXIT: Fatal error in CAFrameworkNS", File.ReadAllText(log));
            Assert.Null(Account());
        }

        [Fact]
        public void OperationsBuildArgumentsAndWriteMessages()
        {
            Assert.Equal(" /username=\".\\bob\" /password=\"pw\" \"/opt/Svc.exe\"", operations.GenerateInstallutilInstallArgs("bob", "pw", "/opt/Svc.exe"));
            // An empty password leaves out the /password switch entirely.
            Assert.Equal(" /username=\".\\bob\" \"/opt/Svc.exe\"", operations.GenerateInstallutilInstallArgs("bob", "", "/opt/Svc.exe"));
            Assert.Equal(" /u \"/opt/Svc.exe\"", operations.GenerateInstallutilUninstallArgs("/opt/Svc.exe"));
            Assert.Null(Account());
            // A key that exists but has no ObjectName value also gives null.
            Assert.Null(operations.GetRegistryKeyValuePlatform(@"SYSTEM\CurrentControlSet\Services", "ObjectName"));

            // Each writer formats its arguments into the text and hands it to the logger, whatever
            // the level.
            operations.WriteError("error {0}", 1);
            operations.WriteWarning("warning {0}", 2);
            operations.WriteDebug("debug");
            operations.WriteNormal("{0} {1}", "normal", 4);
            Assert.Equal(new[] { "error 1", "warning 2", "debug", "normal 4" }, messages);
        }
    }
}
