/*
 * Runs the .NET Framework installutil tool to register or remove a service assembly, builds its
 * command lines, and reports through the ILogger given to the constructor. Install receives
 * arguments from GenerateInstallutilInstallArgs, masks the password in what it logs, and runs the
 * tool from the current runtime directory. It then calls DeleteInstallUtilLogFile before it checks
 * the exit code. UnInstall follows the same steps with GenerateInstallutilUninstallArgs output,
 * but it does not touch the log file. IsServiceInstalled and GetRegistryKeyValuePlatform only read
 * state.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BuildLib;

namespace ServiceInstallUtil
{
    public class ServiceInstallUtilOperations
    {
        private CAFrameworkNS.ILogger logReceiver;

        public ServiceInstallUtilOperations(CAFrameworkNS.ILogger logReceiver)
        {
            this.logReceiver = logReceiver;
        }

        /// <summary>
        /// Every message passes through string.Format, so literal braces in a format string must be
        /// doubled, or the call throws FormatException.
        /// </summary>
        private void log(string s, params object[] args)
        {
            logReceiver.log(string.Format(s, args));
        }

        #region Messaging
        /// <summary>
        /// The four Write methods all use the same channel, so the severity is not recorded.
        /// </summary>
        public void WriteError(string format, params object[] args)
        {
            log (format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            log (format, args);
        }

        public void WriteDebug(string format, params object[] args)
        {
            log (format, args);
        }

        public void WriteNormal(string format, params object[] args)
        {
            log (format, args);
        }
        #endregion Messaging

        /// <summary>
        /// This Method deletes the Installutil-Logfile
        /// IMPORTANT: This file contains Username and password
        ///            Thats why it has to be deleted as fast as 
        ///            possible 
        /// </summary>
        /// <param name="binaryFileName">Executable (binary) file name to generate file name for log file</param>
        public void DeleteInstallUtilLogFile(string binaryFileName)
        {
            log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Start");

            // logFilePath starts empty so the catch block can report it even when deriving the
            // path fails.
            string logFilePath = string.Empty; // This is the full path with name of log file.
            string extension = ".InstallLog";

            try
            {
                // generate install log file path and name from the executeable's: for example,
                // C:\App\Svc.exe gives C:\App\Svc.InstallLog, keeping its case so that it names
                // the file on a case-sensitive file system too.
                logFilePath = Path.ChangeExtension(binaryFileName, extension);

                // A missing log file simply means there is nothing to do; it is not treated as an
                // error.
                if (File.Exists(logFilePath))
                {
                    log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Read file='{0}' and write the contents to the escape-2.log", logFilePath);
                    using (StreamReader sr = new StreamReader(logFilePath))
                    {
                        String fileContentsLine = sr.ReadLine();
                        while (fileContentsLine != null)
                        {
                            // Each line is copied to the setup log, except any line containing
                            // "password =", which is replaced by a fixed mask line.
                            if (!fileContentsLine.Contains("password ="))
                            {
                                log ("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Contents: '{0}'", fileContentsLine);
                            }
                            else
                            {
                                log ("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Contents: '   password = *****'");
                            }

                            // Read next line
                            fileContentsLine = sr.ReadLine();
                        }
                        sr.Close();
                    }

                    log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Try to delete file='{0}'", logFilePath);
                    // Clearing the attributes first lets File.Delete remove a read-only file,
                    // which it would otherwise refuse to do.
                    File.SetAttributes(logFilePath, FileAttributes.Normal);
                    File.Delete(logFilePath);
                    log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: File='{0}' successfully deleted!", logFilePath);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so a log file that cannot be deleted never
                // fails the install, and the caller cannot tell whether deletion worked.
                log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: Could not delete file='{0}', Exception='{1}'", logFilePath, e.ToString());
            }

            log("ServiceInstallUtilOperations.DeleteInstallUtilLogFile: End");
        }

        /// <summary>
        /// exeParameters already contains the password; passwordString is used only to mask it in
        /// the log. exeFileName is the service binary whose installutil log gets deleted.
        /// </summary>
        public void Install(string exeParameters, string passwordString, string exeFileName)
        {
            // Display exeParameters without password. Otherwise hacking is possible
            string hiddenExeParams = exeParameters;
            // Masking matches only the exact form that GenerateInstallutilInstallArgs produces;
            // for example, /password="pw" becomes /password="******".
            if (exeParameters.Contains(@"/password=""" + escapeArgument(passwordString) + @""""))
            {
                hiddenExeParams = hiddenExeParams.Replace(@"/password=""" + escapeArgument(passwordString) + @"""", @"/password=""******""");
            }
            log("ServiceInstallUtilOperations.Install: Install - exeParameters {0}", hiddenExeParams);

            // installutil.exe is taken from the directory of the runtime this code is running on.
            string runtimeDirectory = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
            string installutilPath = Path.Combine (runtimeDirectory, ServiceInstallUtilDeclarations.InstallutilName);
            CExeManager exeManager = new CExeManager();
            // Any non-zero return is treated as failure below.
            int iReturn = exeManager.StartExe (runtimeDirectory, installutilPath, exeParameters);

            // Whatever gone wrong (success/not success) DELETE the logfile right after Installutil
            DeleteInstallUtilLogFile(exeFileName);

            // The exception includes the error and standard output that exeManager captured from
            // installutil.
            if (iReturn != 0)
            {
                throw new CBuildException(string.Format("ServiceInstallUtilOperations.Install: Running the program '{0}' failed: '{1}' - outputs: '{2}'.", installutilPath, exeManager.StandardErrors, exeManager.StandardOutputs), "");
            }

            if (!File.Exists(installutilPath))
            {
                throw new CBuildException(string.Format("ServiceInstallUtilOperations.Install: Running the program {0} failed (executeable not available): {1} ", installutilPath, exeManager.StandardOutputs+exeManager.StandardErrors),"");
            }
        }

        /// <summary>
        /// Follows the same steps as Install, but without masking or log deletion; the uninstall
        /// arguments hold only /u and the path.
        /// </summary>
        public void UnInstall(string exeParameters)
        {
            log("ServiceInstallUtilOperations.UnInstall: Uninstall - exeParameters {0}", exeParameters);

            string runtimeDirectory = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
            string installutilPath = Path.Combine (runtimeDirectory, ServiceInstallUtilDeclarations.InstallutilName);
            CExeManager exeManager = new CExeManager();
            int iReturn = exeManager.StartExe (runtimeDirectory, installutilPath, exeParameters);

            if (iReturn != 0)
            {
                throw new CBuildException(string.Format("ServiceInstallUtilOperations.UnInstall: Running the program '{0}' failed: '{1}' - outputs: '{2}'.", installutilPath, exeManager.StandardErrors, exeManager.StandardOutputs), "");
            }

            if (!File.Exists(installutilPath))
            {
                throw new CBuildException(string.Format("ServiceInstallUtilOperations.UnInstall: Running the program {0} failed (executeable not available): {1} ", installutilPath, exeManager.StandardOutputs+exeManager.StandardErrors),"");
            }
        }

        /// <summary>
        /// Prefixes the account with .\ to mark it as a local machine account. For example,
        /// svcuser, pw and C:\App\Svc.exe give /username=".\svcuser" /password="pw"
        /// "C:\App\Svc.exe". An empty password leaves out the /password switch.
        /// </summary>
        public string GenerateInstallutilInstallArgs(string ServiceUsername, string ServicePassword, string exePath)
        {
            string args = @" /username=""" + @".\" + escapeArgument(ServiceUsername) + @""""; // without: "ROOT\" Domain-Part
            if (ServicePassword != "")
            {
                args = args + @" /password=""" + escapeArgument(ServicePassword) + @"""";
            }
            args = args + @" """ + exePath + @"""";

            return args;
        }

        /// <summary>
        /// Escapes a value for a double-quoted argument: a quote becomes \" and the backslashes
        /// before a quote or before the closing quote are doubled, so that the argument ends where
        /// it should.
        /// </summary>
        private static string escapeArgument(string value)
        {
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(value, @"(\\+)\z", "$1$1");
        }

        public string GenerateInstallutilUninstallArgs(string exePath)
        {
            // For example, C:\App\Svc.exe gives /u "C:\App\Svc.exe", with a leading space.
            string args = @" /u" + @" """ + exePath + @"""";

            return args;
        }


        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE. Returns null when the key or the value is
        /// missing; otherwise returns the value's ToString().
        /// </summary>
        public string GetRegistryKeyValuePlatform(string path, string name)
        {
            using (RegistryKey testKey = Registry.LocalMachine.OpenSubKey(path))
            {
                object obj = null;
                if (testKey != null)
                {
                    obj = testKey.GetValue(name);
                }
                return (obj == null) ? null : obj.ToString();
            }
        }

        /// <summary>
        /// Compares without regard to case against the short ServiceName of each service that
        /// ServiceController.GetServices returns, not against the display name, and stops at the
        /// first match.
        /// </summary>
        public bool IsServiceInstalled(string serviceName)
        {
            bool serviceInstalled = false;

            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if (serviceName.ToUpper() == sc.ServiceName.ToUpper())
                {
                    log("ServiceInstallUtilOperations.IsServiceInstalled: Service found: '{0}'", sc.ServiceName);
                    serviceInstalled = true;
                    break;
                }
            }

            return serviceInstalled;
        }
    }
}
