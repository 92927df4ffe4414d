/*
 * Base for every custom action. It wraps the raw installer session handle, publishes it through
 * SessionHolder for error lookup, and offers plain and verbose logging. Dispose clears the shared
 * session; the finalizer path marks the object disposed without touching it.
 */
namespace CAFrameworkNS
{
    using System;
    using System.Runtime.InteropServices;
    using Fenriren.MSI;

    public abstract class MinimalAction : ILogger, IDisposable
    {
        private bool disposed;
        protected readonly Session session;
        protected readonly bool verboseLogging;

        [DllImport("Kernel32")]
        extern static bool CloseHandle(IntPtr handle);

        public MinimalAction(IntPtr msiSession, bool verboseLogging) {
            System.Diagnostics.Trace.WriteLine("MinimalAction Constructor");
            this.session = new Session(msiSession);
            // Must run before any CAError message is read, since that lookup takes its session
            // from SessionHolder.
            SessionHolder.Session = session;
            this.verboseLogging = verboseLogging;
        }

        public void Dispose() {
            this.Dispose(true);
            System.Diagnostics.Trace.WriteLine("MinimalAction Dispose");
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    System.Diagnostics.Trace.WriteLine("MinimalAction.Dispose(true) called...");
                    // free managed objects
                    SessionHolder.Session = null;
                }
                // Set on both paths so repeated Dispose calls do nothing.
                disposed = true;
            }
        }

        ~MinimalAction() {
            this.Dispose(false);
            System.Diagnostics.Trace.WriteLine("MinimalAction: Destructor ~MinimalAction");
        }

        public void log(String message) {
            session.Log(message);
        }

        /// <summary>
        /// Writes only when the action was created with verboseLogging true.
        /// </summary>
        public void logV(String message) {
            if (verboseLogging)
                session.Log(message);
        }
    }
}
