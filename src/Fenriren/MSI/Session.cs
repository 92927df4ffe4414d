/*
 * The installer session that a custom action is called with. It does not own the handle: the
 * installer that gave it closes it.
 */
namespace Fenriren.MSI
{
    using System;

    public class Session
    {
        private readonly uint handle;
        private readonly PropertyTable property;

        public Session(IntPtr handle) {
            this.handle = (uint)handle.ToInt64();
            this.property = new PropertyTable(this.handle);
        }

        /// <summary>
        /// The session's properties by name; an unset property reads as an empty string.
        /// </summary>
        public PropertyTable Property {
            get { return property; }
        }

        /// <summary>
        /// The session's database, or null when the installer gives none, as in deferred mode.
        /// </summary>
        public Database ActiveDatabase {
            get {
                uint database = NativeMethods.MsiGetActiveDatabase(handle);
                return database == 0 ? null : new Database(database);
            }
        }

        public void Log(string message) {
            ProcessMessage(NativeMethods.INSTALLMESSAGE_INFO, message);
        }

        public void FatalExit(string message) {
            ProcessMessage(NativeMethods.INSTALLMESSAGE_FATALEXIT, message);
        }

        private void ProcessMessage(int messageType, string message) {
            using (Record record = new Record(1)) {
                record.SetString(0, "[1]");
                record.SetString(1, message);
                NativeMethods.MsiProcessMessage(handle, messageType, record.handle);
            }
        }

        public Condition EvaluateCondition(string condition) {
            return NativeMethods.MsiEvaluateConditionW(handle, condition);
        }

        public MsiResult ComponentState(string component, out InstallState installed, out InstallState action) {
            return (MsiResult)NativeMethods.MsiGetComponentStateW(handle, component, out installed, out action);
        }

        /// <summary>
        /// The record's template with its [Property] and [n] references expanded.
        /// </summary>
        public string FormatRecord(Record record) {
            return NativeMethods.GetString(
                (System.Text.StringBuilder buffer, ref uint length) => NativeMethods.MsiFormatRecordW(handle, record.handle, buffer, ref length),
                "MsiFormatRecord");
        }

        public class PropertyTable
        {
            private readonly uint handle;

            internal PropertyTable(uint handle) {
                this.handle = handle;
            }

            public string this[string name] {
                get {
                    return NativeMethods.GetString(
                        (System.Text.StringBuilder buffer, ref uint length) => NativeMethods.MsiGetPropertyW(handle, name, buffer, ref length),
                        "MsiGetProperty");
                }
                set {
                    NativeMethods.Check(NativeMethods.MsiSetPropertyW(handle, name, value), "MsiSetProperty");
                }
            }
        }
    }
}
