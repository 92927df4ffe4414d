/*
 * Decides which rows of the ServiceInstallUtil table apply to the current installer pass, captures
 * each one as a ServiceInstallUtilRecord, and later registers or removes the named service through
 * ServiceInstallUtilOperations. GetView supplies the rows. FilterRecord keeps only rows whose
 * component state fits an add or a remove pass. CreateActionRecord and CreateRollbackRecord
 * resolve the credentials and paths, and they also note whether the service existed at that
 * moment. ExecuteRecord compares that saved state with a fresh IsServiceInstalled check to decide
 * whether to reinstall, remove or restore the service.
 */
using System;

using System.Diagnostics;
using Fenriren.MSI;

using CAFrameworkNS;

namespace ServiceInstallUtil
{
    /// <summary>
    /// Holds one row's resolved values for ExecuteRecord. Every field is readonly and is set only
    /// by this constructor, and previous is passed on to the SettingsRecord base.
    /// </summary>
    [Serializable]
    internal class ServiceInstallUtilRecord : SettingsRecord
    {
        /// <summary>
        /// serviceUsername and servicePassword hold values that session.FormatRecord has already
        /// expanded, and the password is kept as plain text. servicePathToFile holds the resolved
        /// property value, not the property name.
        /// </summary>
        public readonly string serviceUsername;
        public readonly string servicePassword;
        public readonly string servicePathToFile;
        public readonly string serviceFileName;
        public readonly string serviceName;
        /// <summary>
        /// Records whether the service existed when the record was built, not when it runs;
        /// ExecuteRecord compares it with a live lookup.
        /// </summary>
        public readonly bool serviceInstalled;

        public readonly string component;

        public ServiceInstallUtilRecord(
            string ServiceUsername,
            string ServicePassword,
            string ServicePathToFile,
            string ServiceFileName,
            string Component,
            bool ServiceInstalled,
            string ServiceName,
            SettingsRecord previous)
            : base(previous)
        {
            serviceUsername = ServiceUsername;
            servicePassword = ServicePassword;
            servicePathToFile = ServicePathToFile;
            serviceFileName = ServiceFileName;
            serviceName = ServiceName;
            serviceInstalled = ServiceInstalled;
            component = Component;
        }

    }

    public class ServiceInstallUtil : AddRemoveAction
    {
        /// <summary>
        /// The values are 1-based record field indexes that follow the column order of the SELECT
        /// in GetView; for example, ServicePassword = 3 is the third selected column. Change both
        /// together or every GetString reads the wrong column.
        /// </summary>
        public enum SIUFields { Component = 1, ServiceUsername, ServicePassword, ServicePathToFile, ServiceFileName, ServiceName };

        /// <summary>
        /// Created in the constructor with this instance as its logger, so its messages go to the
        /// same session log as the action's own.
        /// </summary>
        public ServiceInstallUtilOperations siuOp;

        public ServiceInstallUtil(IntPtr msiSession, bool verboseLogging)
            : base(msiSession, verboseLogging)
        {
            Trace.WriteLine("ServiceInstallUtil Constructor");
            siuOp = new ServiceInstallUtilOperations(this);
        }

        protected override View GetView(Database db)
        {
            // Runs to extract the needed information out of the MSI column

            return db.OpenView (
				"SELECT `Component`, `ServiceUsername`, `ServicePassword`, `ServicePathToFile`, `ServiceFileName`, `ServiceName` " +
				"FROM `ServiceInstallUtil`"
			);
        }

        /// <summary>
        /// Returns whether a row takes part in the current pass. While the product is being removed
        /// as part of an upgrade (UPGRADINGPRODUCTCODE evaluates true), every row is skipped, so
        /// that removal neither unregisters nor registers services.
        /// </summary>
        protected override bool FilterRecord(Record r, bool doAdd)
        {
            if (this.session.EvaluateCondition("UPGRADINGPRODUCTCODE") == Condition.True)
            {
                session.Log("ServiceInstallUtil.FilterRecord: UPGRADINGPRODUCTCODE = True");
                return false;
            }

            session.Log("ServiceInstallUtil.FilterRecord: UPGRADINGPRODUCTCODE = False");

			// ComponentState fills before and after. A non-OK result throws, so no record is
			// produced for that row.
			InstallState before;
			InstallState after;

			// if the state changes carry this out.
			if (this.session.ComponentState (r.GetString((int)SIUFields.Component), out before, out after) != MsiResult.OK)
				throw new Exception ("Could not get component state of " + r.GetString((int)SIUFields.Component));
			
			session.Log(
				"ServiceInstallUtil: Component " + r.GetString((int)SIUFields.Component) + 
				" installed " + before.ToString() + 
				" action " + after.ToString()
			);

            if (doAdd)
            {
				// For example, before Absent and after Local gives true, which is a new install.
				// Before Local with any after state other than Absent, such as an unchanged
				// component, also gives true, so the service is registered again. Before Local and
				// after Absent gives false.
				return (after >= InstallState.Local) || 
					(before >= InstallState.Local && after != InstallState.Absent);
            }
            else
            {
				// On a remove pass, only a component that is really being taken away counts;
				// components that stay or merely change are left alone.
				return (after == InstallState.Absent);
            }
        }
        /// <summary>
        /// Builds the record for the forward action. ServicePathToFile names a property whose value
        /// is read from session.Property, while ServiceFileName is used literally.
        /// </summary>
        protected override SettingsRecord CreateActionRecord(Record r, SettingsRecord previous, bool doAdd)
        {
            session.Log("ServiceInstallUtil.CreateActionRecord");

			// Username and password are wrapped in Records so that session.FormatRecord can expand
			// any installer property references inside them.
			using (Record getStringRecord1 = new Record(r.GetString((int)SIUFields.ServiceUsername)))
			using (Record getStringRecord2     = new Record(r.GetString((int)SIUFields.ServicePassword)))
			{
                // The service's presence is sampled here and frozen into the record; ExecuteRecord
                // later checks it again.
                bool serviceInstalled = siuOp.IsServiceInstalled(r.GetString((int)SIUFields.ServiceName));

                session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: r.GetString((int)SIUFields.Component)= {0}", r.GetString((int)SIUFields.Component)));
                session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: session.FormatRecord(getStringRecord1)= {0}", session.FormatRecord(getStringRecord1)));
                // The password is logged only as a fixed mask; its formatted value is never
                // written to the log.
                session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: session.FormatRecord(getStringRecord2)= {0}", "****"));
                session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: session.Property[r.GetString((int)SIUFields.ServicePathToFile)]= {0}", session.Property[r.GetString((int)SIUFields.ServicePathToFile)]));
                session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: session.Property[r.GetString((int)SIUFields.ServiceFileName)]= {0}", r.GetString((int)SIUFields.ServiceFileName)));
				session.Log(string.Format("ServiceInstallUtil.CreateActionRecord: siuOp.IsServiceInstalled({0})]= {1}", r.GetString((int)SIUFields.ServiceName), serviceInstalled));

                return new ServiceInstallUtilRecord(
					session.FormatRecord(getStringRecord1),
					session.FormatRecord(getStringRecord2),
					session.Property[r.GetString((int)SIUFields.ServicePathToFile)],
					r.GetString((int)SIUFields.ServiceFileName),
					r.GetString((int)SIUFields.Component),
					serviceInstalled,
                    r.GetString((int)SIUFields.ServiceName),
                    previous
				);
			}
        }

        /// <summary>
        /// Builds the rollback record in the same way as CreateActionRecord, so rollback knows the
        /// account and whether the service existed at this point.
        /// </summary>
        protected override SettingsRecord CreateRollbackRecord(Record r, SettingsRecord previous, bool doAdd) 
        {
            session.Log("ServiceInstallUtil.CreateRollbackRecord");

			using (Record getStringRecord1 = new Record(r.GetString((int)SIUFields.ServiceUsername)))
			using (Record getStringRecord2 = new Record(r.GetString((int)SIUFields.ServicePassword)))
			{
                bool serviceInstalled = siuOp.IsServiceInstalled(r.GetString((int)SIUFields.ServiceName));

                session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: r.GetString((int)SIUFields.Component)= {0}", r.GetString((int)SIUFields.Component)));
                session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: session.FormatRecord(getStringRecord1)= {0}", session.FormatRecord(getStringRecord1)));
                session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: session.FormatRecord(getStringRecord2)= {0}", "****"));
                session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: session.Property[r.GetString((int)SIUFields.ServicePathToFile)]= {0}", session.Property[r.GetString((int)SIUFields.ServicePathToFile)]));
                session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: session.Property[r.GetString((int)SIUFields.ServiceFileName)]= {0}", r.GetString((int)SIUFields.ServiceFileName)));
				session.Log(string.Format("ServiceInstallUtil.CreateRollbackRecord: siuOp.IsServiceInstalled({0})]= {1}", r.GetString((int)SIUFields.ServiceName), serviceInstalled));

                return new ServiceInstallUtilRecord(
					session.FormatRecord(getStringRecord1),
					session.FormatRecord(getStringRecord2),
					session.Property[r.GetString((int)SIUFields.ServicePathToFile)],
					r.GetString((int)SIUFields.ServiceFileName),
					r.GetString((int)SIUFields.Component),
					serviceInstalled,
                    r.GetString((int)SIUFields.ServiceName),
                    previous
				);
			}
        }
        /// <summary>
        /// Carries out one record in one of three modes: add, remove or rollback.
        /// r.serviceInstalled is the presence captured when the record was built, and
        /// serviceInstalled is the state now. Every uninstall is guarded by the live state, so
        /// installutil /u never runs against a service that is already gone.
        /// </summary>
        protected override void ExecuteRecord(SettingsRecord record, bool doAdd, bool rollback)
        {
            ServiceInstallUtilRecord r = (ServiceInstallUtilRecord)record;
            bool serviceInstalled = siuOp.IsServiceInstalled(r.serviceName);

            session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: serviceName: '{0}' - doAdd: '{1}' - rollback: '{2}' - serviceInstalled(record): '{3}' - serviceInstalled(now): '{4}'.", 
                r.serviceName, doAdd, rollback, r.serviceInstalled, serviceInstalled));

            if (!rollback)
            {
                if (doAdd)
                {
                    // The two parts are simply joined, so the directory value must end with a
                    // separator; for example, C:\App\ plus Svc.exe gives C:\App\Svc.exe.
                    string exePath = (r.servicePathToFile + r.serviceFileName);
                    string argsUninstall;

                    // An existing registration is removed first so that the install below
                    // registers the service afresh with the current account. If the record saw no
                    // service, the install goes ahead directly.
                    if (r.serviceInstalled) // Install: Service was 'Installed', so we have to uninstall before
                    {
                        if (serviceInstalled) // still present => uninstall it
	                    {
                            session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Call GenerateInstallutilUninstallArgs with exePath: '{0}'.", exePath));
	                        argsUninstall = siuOp.GenerateInstallutilUninstallArgs(exePath);
                            session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Call Uninstall with parameters: '{0}'.", argsUninstall));
	                        siuOp.UnInstall(argsUninstall);
	                    }		
                    }
                    else
                    {
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Service '{0}' was not present on install", r.serviceName));
                    }

                    // The install runs in every add case, after any uninstall above. Install also
                    // deletes installutil's log file and throws on a non-zero exit.
                    string argsInstall = siuOp.GenerateInstallutilInstallArgs(r.serviceUsername, r.servicePassword, exePath);
                    session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Install service '{0}' on install", r.serviceName));
                    siuOp.Install(argsInstall, r.servicePassword, exePath);
                }
                else
                {
                    // Uninstall needs both conditions: the service existed when the record was
                    // built and it still exists now.
                    if (r.serviceInstalled) // Uninstall: Service was 'Installed', so we can uninstall now
                    {
                        if (serviceInstalled) // still present => uninstall it
	                    {
                            string exePath = (r.servicePathToFile + r.serviceFileName);

                            session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Service '{0}' was present on uninstall", r.serviceName));
	                        string args = siuOp.GenerateInstallutilUninstallArgs(exePath);
                            session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Uninstall service '{0}' on uninstall", r.serviceName));
	                        siuOp.UnInstall(args);
	                    }		
                    }
                    else
                    {
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Service '{0}' was not present on uninstall", r.serviceName));
                    }
                }
            }
            else // rollback
            {
                session.Log("ServiceInstallUtil.ExecuteRecord: Set service on rollback");

                string exePath = (r.servicePathToFile + r.serviceFileName);

                // Rollback returns the service to the recorded state. If the service existed then,
                // it is registered again with the recorded account, and any current registration
                // is removed first.
                if (r.serviceInstalled) // => Rollback: Service was 'Installed', so we have to install the service again on rollback
                {
                    if (serviceInstalled) // still present => uninstall it first
                    {
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Service '{0}' was present on rollback", r.serviceName));
                        string args = siuOp.GenerateInstallutilUninstallArgs(exePath);
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Uninstall service '{0}' on rollback", r.serviceName));
                        siuOp.UnInstall(args);
                    }

                    string argsInstall = siuOp.GenerateInstallutilInstallArgs(r.serviceUsername, r.servicePassword, exePath);
                    session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Install service '{0}' on rollback", r.serviceName));
                    siuOp.Install(argsInstall, r.servicePassword, exePath);
                }
                else
                {
                    // If the service did not exist then, any registration present now is removed,
                    // so the service is absent again.
                    if (serviceInstalled) // still present => uninstall it
                    {
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Service '{0}' was not present on rollback", r.serviceName));
                        string args = siuOp.GenerateInstallutilUninstallArgs(exePath);
                        session.Log(string.Format("ServiceInstallUtil.ExecuteRecord: Uninstall service '{0}' on rollback", r.serviceName));
                        siuOp.UnInstall(args);
                    }
                }
            }

            session.Log("ServiceInstallUtil.ExecuteRecord: END.");
        }
    }
}
