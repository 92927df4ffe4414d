/*
 * Drives a custom action that adds or removes settings across installer phases. In the immediate
 * phase, Add or Remove runs the subclass's view over the installer database and keeps the rows
 * FilterRecord accepts. For those rows the subclass builds two SettingsRecord chains, one to apply
 * and one to undo, which CAFramework.storeSettings serializes into session properties. In the
 * deferred or rollback phase, the matching method reloads one chain with CAFramework.loadSettings
 * and hands each record to ExecuteRecord. The doAdd flag passes unchanged from the public entry
 * point into every subclass hook, so one subclass serves both directions.
 */
namespace CAFrameworkNS
{
    using System;
    using Fenriren.MSI;

    public abstract class AddRemoveAction : MinimalAction
    {
        /*
         * This abstract list of methods are meant to sub-classed by
         * your Custom Action Class. This should also be one of the last
         * things you do.
         */
        protected abstract View GetView(Database db);
        /// <summary>
        /// Returning false skips the row entirely, so neither chain sees it.
        /// </summary>
        protected abstract bool FilterRecord(Record r, bool doAdd);
        /// <summary>
        /// Receives the chain built so far, which is null for the first accepted row, and returns
        /// the new head. Linking through the SettingsRecord(previous) constructor keeps earlier
        /// rows reachable.
        /// </summary>
        protected abstract SettingsRecord CreateRollbackRecord(Record r, SettingsRecord previous, bool doAdd);
        protected abstract SettingsRecord CreateActionRecord(Record r, SettingsRecord previous, bool doAdd);
        /// <summary>
        /// Called once per stored record; rollback tells the subclass whether it is undoing rather
        /// than applying.
        /// </summary>
        protected abstract void ExecuteRecord(SettingsRecord record, bool doAdd, bool rollback);

        public AddRemoveAction(IntPtr msiSession, bool verboseLogging) : base(msiSession, verboseLogging) {
        }

        public MSIError Add() {
            return Perform(true);
        }

        public MSIError Remove() {
            return Perform(false);
        }

        /// <summary>
        /// AddDeferred and AddRollback share the same loading path and differ only in the rollback
        /// flag passed to ExecuteRecord. Which chain is read depends on the CustomActionData the
        /// installer supplies.
        /// </summary>
        public MSIError AddDeferred() {
            return PerformDeferred(true, false);
        }

        public MSIError RemoveDeferred() {
            return PerformDeferred(false, false);
        }

        public MSIError AddRollback() {
            return PerformDeferred(true, true);
        }

        public MSIError RemoveRollback() {
            return PerformDeferred(false, true);
        }

        private MSIError Perform(bool doAdd) {
            try {
                session.Log("Perform(" + doAdd.ToString() + ")");

                using (Database db = session.ActiveDatabase) {
                    using (View view = GetView(db)) {
                        view.Execute();

                        SettingsRecord action = null;
                        SettingsRecord rollback = null;
                        while(true) {
                            using (Record r = view.Fetch()) {
                                if (r == null) break;
                                if (!FilterRecord(r, doAdd)) continue;

                                // For each row the rollback record is always created before the
                                // action record.
                                rollback = CreateRollbackRecord(r, rollback, doAdd);
                                action = CreateActionRecord(r, action, doAdd);
                            }
                        }

                        session.Log("Perform(): finished building settingsRecords");

                        // Called even when no row passed the filter. With both heads null, no
                        // payload is serialized, so loadSettings later returns null and the
                        // deferred phase executes nothing.
                        CAFramework.storeSettings(session, action, rollback);
                    }
                }
            }
            catch (CAError caex) {
                session.Log(String.Format("Exception in AddRemoveAction.Perform ({0}): {1}", this.ToString(), caex.ToString()));
                // Framework errors are logged with the action's name and passed up to the caller
                // instead of becoming a fatal exit.
                throw caex;
            }
            catch (Exception ex) {
                session.Log("Exception in Perform(" + doAdd.ToString() + "):");
                session.Log(ex.ToString());
                if (ex is System.Runtime.InteropServices.ExternalException)
                    session.Log("ExternalException error code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString());
                // Any other failure aborts the installation with a message naming the assembly,
                // the throwing method, any inner exception and, for external exceptions, the error
                // code, and then reports InstallFailure.
                session.FatalExit("Fatal error in " + System.Reflection.Assembly.GetExecutingAssembly().ToString() + ": " + ex.Message
                    + "\r\n  at " + ex.TargetSite.DeclaringType.FullName + "." + ex.TargetSite.Name
                    + (ex.InnerException != null ? "\r\nInner: " + ex.InnerException.Message + "\r\n  at " + ex.InnerException.TargetSite.DeclaringType.FullName + "." + ex.InnerException.TargetSite.Name : "")
                    + ((ex is System.Runtime.InteropServices.ExternalException)
                    ? "\r\nError code: " + ((System.Runtime.InteropServices.ExternalException)ex).ErrorCode.ToString() : ""));
                return MSIError.InstallFailure;
            }

            return MSIError.Success;
        }

        private MSIError PerformDeferred(bool doAdd, bool rollback) {
            try {
                session.Log("PerformDeferred(" + doAdd.ToString() + ")");

                // Walks from the chain head back through previous, so records run in reverse of
                // fetch order: rows A, B, C chained in that order execute C, then B, then A.
                for (SettingsRecord record = CAFramework.loadSettings(session); record != null; record = record.previous)
                    this.ExecuteRecord(record, doAdd, rollback);

                return MSIError.Success;
            }
            catch (CAError caex) {
                // Unlike Perform, the deferred path rethrows framework errors without logging them
                // first.
                throw caex;
            }
            catch (Exception ex) {
                session.Log("Exception in PerformDeferred(" + doAdd.ToString() + "):");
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
