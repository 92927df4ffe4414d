/*
 * Drives a custom action that checks installer table rows and then adds settings across phases.
 * Validate walks every row of the subclass view and passes each to ValidateRecord, which can stop
 * the walk by throwing. Add runs the same view, keeps the rows FilterRecord accepts, builds action
 * and rollback chains, and stores them through CAFramework. AddDeferred and AddRollback later
 * reload a chain and pass each record to ExecuteRecord. Unlike AddRemoveAction, the hooks take no
 * add or remove flag, so this base supports only the add direction.
 */
namespace CAFrameworkNS
{
    using System;
    using Fenriren.MSI;

    public abstract class ValidateAddAction : MinimalAction
    {
        /*
         * This is a list of abstract methods that you must implement
         * in your derived class... It also should be about the last
         * thing you do
         */
        protected abstract View GetView(Database db);
        /// <summary>
        /// Consulted only by Add; Validate sees every row unfiltered.
        /// </summary>
        protected abstract bool FilterRecord(Record r);
        /// <summary>
        /// Called for every fetched row. An exception thrown here ends the walk and is handled by
        /// PerformValidation.
        /// </summary>
        protected abstract void ValidateRecord(Record r);
        /// <summary>
        /// Receives the chain head so far, which is null for the first accepted row, and returns
        /// the new head.
        /// </summary>
        protected abstract SettingsRecord CreateRollbackRecord(Record r, SettingsRecord previous);
        protected abstract SettingsRecord CreateActionRecord(Record r, SettingsRecord previous);
        /// <summary>
        /// rollback is false for AddDeferred and true for AddRollback.
        /// </summary>
        protected abstract void ExecuteRecord(SettingsRecord record, bool rollback);

        public ValidateAddAction(IntPtr msiSession, bool verboseLogging) : base(msiSession, verboseLogging) {
        }

        public MSIError Validate() {
            session.Log(GetType().Name + ".Validate()");
            return this.PerformValidation();
        }

        public MSIError Add() {
            session.Log(GetType().Name + ".Add()");
            return Perform();
        }

        public MSIError AddDeferred() {
            session.Log(GetType().Name + ".AddDeferred()");
            return PerformDeferred(false);
        }

        public MSIError AddRollback() {
            session.Log(GetType().Name + ".AddRollback()");
            return PerformDeferred(true);
        }

        private MSIError PerformValidation() {
            try {
                using (Database db = session.ActiveDatabase) {
                    using (View view = GetView(db)) {
                        view.Execute();

                        while(true) {
                            using (Record r = view.Fetch()) {
                                // A null record marks the end of the result set.
                                if (r == null) break;
                                this.ValidateRecord(r);
                            }
                        }
                    }
                }
            } catch (CAError caex) {
                // Framework errors propagate to the caller; only other exceptions trigger a fatal
                // exit.
                throw caex;
            } catch (Exception ex) {
                session.Log("Exception in PerformValidation():");
                session.Log(ex.ToString());
                if (ex is System.Runtime.InteropServices.ExternalException)
                    session.Log("ExternalException error code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString());
                // Ends the installation with a message naming the assembly, the failing method,
                // any inner exception and an external error code, then reports InstallFailure.
                session.FatalExit("Fatal error in " + System.Reflection.Assembly.GetExecutingAssembly().ToString() + ": " + ex.Message
                    + "\r\n  at " + ex.TargetSite.DeclaringType.FullName + "." + ex.TargetSite.Name
                    + (ex.InnerException != null ? "\r\nInner: " + ex.InnerException.Message + "\r\n  at " + ex.InnerException.TargetSite.DeclaringType.FullName + "." + ex.InnerException.TargetSite.Name : "")
                    + ((ex is System.Runtime.InteropServices.ExternalException)
                    ? "\r\nError code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString() : ""));
                return MSIError.InstallFailure;
            }

            return MSIError.Success;
        }

        private MSIError Perform() {
            try {
                using (Database db = session.ActiveDatabase) {
                    using (View view = GetView(db)) {
                        view.Execute();

                        SettingsRecord action = null;
                        SettingsRecord rollback = null;
                        while(true) {
                            using (Record r = view.Fetch()) {
                                if (r == null) break;
                                if (!FilterRecord(r)) continue;

                                // For each accepted row the rollback record is created before the
                                // action record, and each call extends its chain from the previous
                                // head.
                                rollback = CreateRollbackRecord(r, rollback);
                                action = CreateActionRecord(r, action);
                                System.Diagnostics.Trace.WriteLine("ValidateAddAction: Perform after actionRecord");
                            }
                        }

                        session.Log("Perform(): finished building settingsRecords");

                        // Stored even if no row passed the filter. Empty chains later load as null
                        // and execute nothing.
                        CAFramework.storeSettings(session, action, rollback);
                    }
                }
            } catch (CAError caex) {
                throw caex;
            } catch (Exception ex) {
                session.Log("Exception in Perform():");
                session.Log(ex.ToString());
                if (ex is System.Runtime.InteropServices.ExternalException)
                    session.Log("ExternalException error code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString());
                session.FatalExit("Fatal error in " + System.Reflection.Assembly.GetExecutingAssembly().ToString() + ": " + ex.Message
                    + "\r\n  at " + ex.TargetSite.DeclaringType.FullName + "." + ex.TargetSite.Name
                    + (ex.InnerException != null ? "\r\nInner: " + ex.InnerException.Message + "\r\n  at " + ex.InnerException.TargetSite.DeclaringType.FullName + "." + ex.InnerException.TargetSite.Name : "")
                    + ((ex is System.Runtime.InteropServices.ExternalException)
                    ? "\r\nError code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString() : ""));
                return MSIError.InstallFailure;
            }

            return MSIError.Success;
        }

        private MSIError PerformDeferred(bool rollback) {
            try {
                // Runs newest first: rows A, B, C accepted in that order execute as C, B, A,
                // provided each record links its predecessor through previous.
                for (SettingsRecord record = CAFramework.loadSettings(session); record != null; record = record.previous) 
                    ExecuteRecord(record, rollback);

                return MSIError.Success;
            } catch (CAError caex) {
                throw caex;
            } catch (Exception ex) {
                session.Log("Exception in PerformDeferred():");
                session.Log(ex.ToString());
                if (ex is System.Runtime.InteropServices.ExternalException)
                    session.Log("ExternalException error code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString());
                session.FatalExit("Fatal error in " + System.Reflection.Assembly.GetExecutingAssembly().ToString() + ": " + ex.Message
                    + "\r\n  at " + ex.TargetSite.DeclaringType.FullName + "." + ex.TargetSite.Name
                    + (ex.InnerException != null ? "\r\nInner: " + ex.InnerException.Message + "\r\n  at " + ex.InnerException.TargetSite.DeclaringType.FullName + "." + ex.InnerException.TargetSite.Name : "")
                    + ((ex is System.Runtime.InteropServices.ExternalException)
                    ? "\r\nError code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString() : ""));
                return MSIError.InstallFailure;
            }
        }
    }
}
