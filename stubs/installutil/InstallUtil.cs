/*
 * Stand-in for the .NET Framework's installutil.exe, which this machine lacks (Mono's own rejects
 * /username= and absolute paths). Usage: installutil [/u] [/username=NAME] [/password=PASSWORD]
 * ASSEMBLY. It loads the assembly, finds the services that its [RunInstaller(true)] installers
 * declare, and registers them (or with /u unregisters them) under
 * HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services, where the ServiceController stand-in lists
 * them; the account goes into the value ObjectName. Like the real tool it writes <name>.InstallLog
 * beside the assembly with the parameters it was given, and it exits non-zero when it fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class InstallUtil
{
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    static int Main(string[] args)
    {
        bool uninstall = false;
        string assemblyPath = null;
        SortedDictionary<string, string> parameters = new SortedDictionary<string, string>();
        foreach (string arg in args)
        {
            Match option = Regex.Match(arg, @"^[/-](\w+)(?:=(.*))?$");
            if (!option.Success)
                assemblyPath = Path.GetFullPath(arg);
            else if (option.Groups[1].Value.ToLower() == "u")
                uninstall = true;
            else
                parameters[option.Groups[1].Value.ToLower()] = option.Groups[2].Value;
        }
        if (assemblyPath == null)
        {
            Console.Error.WriteLine("usage: installutil [/u] [/username=NAME] [/password=PASSWORD] ASSEMBLY");
            return 2;
        }
        parameters["assemblypath"] = assemblyPath;
        parameters["logfile"] = Path.ChangeExtension(assemblyPath, ".InstallLog");

        using (StreamWriter log = new StreamWriter(parameters["logfile"], true))
        {
            log.WriteLine("{0} assembly '{1}'.", uninstall ? "Uninstalling" : "Installing", assemblyPath);
            log.WriteLine("Affected parameters are:");
            foreach (KeyValuePair<string, string> parameter in parameters)
                log.WriteLine("   {0} = {1}", parameter.Key, parameter.Value);
            try
            {
                // Unlike the .NET installutil, which rolls back the installers that already ran
                // when one fails, this loop stops at the first failure and leaves the earlier
                // services registered or removed.
                foreach (string service in ServiceNames(assemblyPath))
                {
                    bool registered = Registry.LocalMachine.OpenSubKey(ServicesKey + service) != null;
                    if (registered != uninstall)
                        throw new InvalidOperationException(string.Format("Service {0} {1}.", service, registered ? "already exists" : "is not installed"));
                    if (uninstall)
                        Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + service);
                    else
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + service))
                        {
                            key.SetValue("ImagePath", assemblyPath);
                            key.SetValue("ObjectName", parameters.ContainsKey("username") ? parameters["username"] : "LocalSystem");
                        }
                    string done = string.Format("Service {0} {1}.", service, uninstall ? "removed" : "installed");
                    log.WriteLine(done);
                    Console.WriteLine(done);
                }
            }
            catch (Exception e)
            {
                log.WriteLine(e.Message);
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        return 0;
    }

    static IEnumerable<string> ServiceNames(string assemblyPath)
    {
        List<string> names = new List<string>();
        foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
        {
            RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            // The installers are only constructed and searched for ServiceInstaller names; their
            // Install and Uninstall never run. The ServiceProcessInstaller's Account is ignored,
            // so ObjectName comes from /username or is LocalSystem.
            if (run != null && run.RunInstaller)
                AddServiceNames((Installer)Activator.CreateInstance(type), names);
        }
        return names;
    }

    static void AddServiceNames(Installer installer, List<string> names)
    {
        if (installer is ServiceInstaller)
            names.Add(((ServiceInstaller)installer).ServiceName);
        foreach (Installer child in installer.Installers)
            AddServiceNames(child, names);
    }
}
