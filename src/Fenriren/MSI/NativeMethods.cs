/*
 * The msi.dll entry points that the wrapper calls, in their W (UTF-16) forms. Handles are the
 * installer's 32-bit MSIHANDLE values.
 */
namespace Fenriren.MSI
{
    using System.Runtime.InteropServices;
    using System.Text;

    internal static class NativeMethods
    {
        /// <summary>
        /// 234 asks for a larger buffer (see GetString); 259 ends a fetch, and View.Fetch turns it
        /// into null.
        /// </summary>
        internal const uint ERROR_MORE_DATA = 234;
        internal const uint ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// These are the message types for MsiProcessMessage, used by Session.FatalExit and
        /// Session.Log.
        /// </summary>
        internal const int INSTALLMESSAGE_FATALEXIT = 0x00000000;
        internal const int INSTALLMESSAGE_INFO = 0x04000000;

        /// <summary>
        /// Each getter wraps one string-returning call with its handle and field captured, so
        /// Record, Session and PropertyTable share the buffer handling in GetString.
        /// </summary>
        internal delegate uint StringGetter(StringBuilder buffer, ref uint length);

        [DllImport("msi.dll")]
        internal static extern uint MsiCloseHandle(uint handle);
        /// <summary>
        /// This returns 0 when the session has no database, which Session.ActiveDatabase turns into
        /// null.
        /// </summary>
        [DllImport("msi.dll")]
        internal static extern uint MsiGetActiveDatabase(uint install);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseOpenViewW(uint database, string query, out uint view);
        [DllImport("msi.dll")]
        internal static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll")]
        internal static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll")]
        internal static extern uint MsiCreateRecord(uint count);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordSetStringW(uint record, uint field, string value);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder value, ref uint length);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetPropertyW(uint install, string name, StringBuilder value, ref uint length);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSetPropertyW(uint install, string name, string value);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiFormatRecordW(uint install, uint record, StringBuilder value, ref uint length);
        /// <summary>
        /// This returns the MSICONDITION value itself rather than an error code, marshalled as
        /// Condition.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern Condition MsiEvaluateConditionW(uint install, string condition);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetComponentStateW(uint install, string component, out InstallState installed, out InstallState action);
        /// <summary>
        /// This returns an int rather than an error code, and Session.ProcessMessage discards it.
        /// </summary>
        [DllImport("msi.dll")]
        internal static extern int MsiProcessMessage(uint install, int messageType, uint record);

        /// <summary>
        /// Throws the installer's error code as an ExternalException unless it is 0.
        /// </summary>
        internal static void Check(uint error, string function)
        {
            // The code remains available as ExternalException.ErrorCode, and the message names the
            // failing function.
            if (error != 0)
                throw new ExternalException(function + " failed with error " + error, (int)error);
        }

        /// <summary>
        /// Calls a string getter again with a larger buffer while it answers ERROR_MORE_DATA.
        /// </summary>
        internal static string GetString(StringGetter getter, string function)
        {
            // length counts characters and starts as the buffer's capacity.
            uint length = 256;
            StringBuilder buffer = new StringBuilder((int)length);
            uint error = getter(buffer, ref length);
            // On ERROR_MORE_DATA the installer sets length to the size needed without the
            // terminating null, so ++ adds room for it. For example, a 300-character value fails
            // the first call with length 300 and is read into a 301-character buffer. There is
            // only one retry: any other error, including a second ERROR_MORE_DATA, is thrown by
            // Check.
            if (error == ERROR_MORE_DATA) {
                buffer = new StringBuilder((int)++length);
                error = getter(buffer, ref length);
            }
            Check(error, function);
            return buffer.ToString();
        }
    }
}
