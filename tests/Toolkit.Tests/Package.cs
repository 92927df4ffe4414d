using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Toolkit.Tests
{
    static class Package
    {
        /// <summary>
        /// The path of a table schema (.idt) that ships beside the assemblies.
        /// </summary>
        public static string Schema(string table)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, table + ".idt");
        }

        /// <summary>
        /// Builds dir/test.msi with msibuild, which imports the tables (-i file.idt) and runs the
        /// queries (-q SQL) given as its arguments.
        /// </summary>
        public static string Build(string dir, params string[] msibuildArguments)
        {
            string msi = Path.Combine(dir, "test.msi");
            ProcessStartInfo start = new ProcessStartInfo("msibuild",
                "\"" + msi + "\" \"" + string.Join("\" \"", msibuildArguments) + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            using (Process msibuild = Process.Start(start))
            {
                string errors = msibuild.StandardError.ReadToEnd();
                msibuild.WaitForExit();
                Assert.True(msibuild.ExitCode == 0, errors);
            }
            return msi;
        }
    }
}
