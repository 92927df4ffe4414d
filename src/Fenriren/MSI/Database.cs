/*
 * The installer database of a session, and the views it opens.
 */
namespace Fenriren.MSI
{
    using System;

    public class Database : IDisposable
    {
        private uint handle;

        internal Database(uint handle) {
            this.handle = handle;
        }

        public View OpenView(string query) {
            uint view;
            NativeMethods.Check(NativeMethods.MsiDatabaseOpenViewW(handle, query, out view), "MsiDatabaseOpenView");
            return new View(view);
        }

        public void Dispose() {
            NativeMethods.MsiCloseHandle(handle);
            handle = 0;
        }
    }

    public class View : IDisposable
    {
        private uint handle;

        internal View(uint handle) {
            this.handle = handle;
        }

        public void Execute() {
            NativeMethods.Check(NativeMethods.MsiViewExecute(handle, 0), "MsiViewExecute");
        }

        /// <summary>
        /// Runs the view with its '?' markers taken from the fields of parameters.
        /// </summary>
        public void Execute(Record parameters) {
            NativeMethods.Check(NativeMethods.MsiViewExecute(handle, parameters.handle), "MsiViewExecute");
        }

        /// <summary>
        /// The next row, or null after the last one.
        /// </summary>
        public Record Fetch() {
            uint record;
            uint error = NativeMethods.MsiViewFetch(handle, out record);
            if (error == NativeMethods.ERROR_NO_MORE_ITEMS)
                return null;
            NativeMethods.Check(error, "MsiViewFetch");
            return new Record(record);
        }

        public void Dispose() {
            NativeMethods.MsiCloseHandle(handle);
            handle = 0;
        }
    }
}
