/*
 * Does the installer's part for the ServiceInstallUtil custom action, as msiexec would:
 *   ServiceInstallHost PACKAGE.msi install|remove [rollback] [PROPERTY=VALUE ...]
 * It opens the package, sets the properties and the states of the components named in the
 * ServiceInstallUtil table (install requests Local; remove sets Installed and requests Absent),
 * calls the immediate action Add or Remove, then hands the property that it stored on as
 * CustomActionData to the deferred action and, with rollback, to the rollback action after it.
 * It prints the installer log and the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Fenriren.MSI;

namespace ServiceInstallHost
{
    public static class Host
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiEnableLogW(uint logMode, string logFile, uint logAttributes);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiOpenPackageW(string packagePath, out uint install);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiSetComponentStateW(uint install, string component, InstallState state);
        [DllImport("msi.dll")]
        public static extern uint MsiCloseHandle(uint handle);

        static int Main(string[] args)
        {
            bool rollback = args.Length > 2 && args[2] == "rollback";
            if (args.Length < 2 || (args[1] != "install" && args[1] != "remove"))
            {
                Console.Error.WriteLine("usage: ServiceInstallHost PACKAGE.msi install|remove [rollback] [PROPERTY=VALUE ...]");
                return 2;
            }
            ServiceInstallUtil.ServiceInstallUtilDeclarations.InstallutilName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installutil", "installutil.exe");
            string log = Path.GetTempFileName();
            List<string> properties = new List<string>(args);
            properties.RemoveRange(0, rollback ? 3 : 2);
            uint session = Open(args[0], log, properties);
            MSIError result;
            try
            {
                SetComponentStates(session, args[1] == "install");
                result = RunPass(session, args[1] == "install", rollback);
            }
            finally
            {
                MsiCloseHandle(session);
                Console.Write(File.ReadAllText(log));
                File.Delete(log);
            }
            Console.WriteLine("Result: " + result);
            return result == MSIError.Success ? 0 : 1;
        }

        /// <summary>
        /// Opens the package with its log in logFile and sets the PROPERTY=VALUE pairs.
        /// </summary>
        public static uint Open(string package, string logFile, IEnumerable<string> properties)
        {
            uint session;
            MsiEnableLogW(0, logFile, 0);
            if (MsiOpenPackageW(Path.GetFullPath(package), out session) != 0)
                throw new IOException("Cannot open the package " + package);
            Session installer = new Session((IntPtr)session);
            foreach (string property in properties)
            {
                int equals = property.IndexOf('=');
                installer.Property[property.Substring(0, equals)] = property.Substring(equals + 1);
            }
            return session;
        }

        public static void SetComponentStates(uint session, bool install)
        {
            Session installer = new Session((IntPtr)session);
            if (!install)
                installer.Property["Installed"] = "1";
            using (Database db = installer.ActiveDatabase)
            using (View view = db.OpenView("SELECT `Component` FROM `ServiceInstallUtil`"))
            {
                view.Execute();
                for (Record r = view.Fetch(); r != null; r = view.Fetch())
                    using (r)
                        MsiSetComponentStateW(session, r.GetString(1), install ? InstallState.Local : InstallState.Absent);
            }
        }

        /// <summary>
        /// Runs the immediate action, then the deferred one and, with rollback, the rollback one.
        /// </summary>
        public static MSIError RunPass(uint session, bool install, bool rollback)
        {
            string method = install ? "Add" : "Remove";
            Session installer = new Session((IntPtr)session);
            installer.Property["CustomActionData"] = "ServiceInstallUtil|" + method + "|" + typeof(ServiceInstallUtil.ServiceInstallUtil).Assembly.Location;
            foreach (string phase in rollback ? new[] { "", "Deferred", "Rollback" } : new[] { "", "Deferred" })
            {
                if (phase != "")
                    installer.Property["CustomActionData"] = installer.Property[method + "ServiceInstallUtil" + phase];
                using (ServiceInstallUtil.ServiceInstallUtil action = new ServiceInstallUtil.ServiceInstallUtil((IntPtr)session, false))
                {
                    MSIError result = phase == "" ? (install ? action.Add() : action.Remove())
                        : phase == "Deferred" ? (install ? action.AddDeferred() : action.RemoveDeferred())
                        : (install ? action.AddRollback() : action.RemoveRollback());
                    if (result != MSIError.Success)
                        return result;
                }
            }
            return MSIError.Success;
        }
    }
}
