/*
 * An installer record: fields 1 to n, and field 0, the format template.
 */
namespace Fenriren.MSI
{
    using System;

    public class Record : IDisposable
    {
        internal uint handle;

        internal Record(uint handle) {
            this.handle = handle;
        }

        public Record(int fieldCount) : this(NativeMethods.MsiCreateRecord((uint)fieldCount)) {
        }

        /// <summary>
        /// A record with no fields whose template is formatString.
        /// </summary>
        public Record(string formatString) : this(0) {
            SetString(0, formatString);
        }

        public void SetString(int field, string value) {
            NativeMethods.Check(NativeMethods.MsiRecordSetStringW(handle, (uint)field, value), "MsiRecordSetString");
        }

        public string GetString(int field) {
            return NativeMethods.GetString(
                (System.Text.StringBuilder buffer, ref uint length) => NativeMethods.MsiRecordGetStringW(handle, (uint)field, buffer, ref length),
                "MsiRecordGetString");
        }

        public void Dispose() {
            NativeMethods.MsiCloseHandle(handle);
            handle = 0;
        }
    }
}
