using System;
using System.IO;

namespace Toolkit.Tests
{
    static class TempFolder
    {
        /// <summary>
        /// A new empty folder under the system's temporary folder.
        /// </summary>
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "toolkit-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
