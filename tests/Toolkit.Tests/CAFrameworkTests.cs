/*
 * Drives custom actions derived from AddRemoveAction and ValidateAddAction against a fresh
 * installer package, where each Item row's Value steers the shared Accept rule. The tests check
 * return codes, stored properties, the order of executed records and the install log. Each test
 * calls Open first, which builds the package and opens a session, then runs an immediate step
 * (Add, Remove or Validate) on one action object. HandOn then copies the property that step wrote
 * into CustomActionData, so a new action object can run the deferred or rollback step. Open sets
 * the log and session fields that the tests and HandOn read, so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CAFrameworkNS;
using Fenriren.MSI;
using ServiceInstallHost;
using Toolkit.Tests.Errors;
using Xunit;
using Record = Fenriren.MSI.Record;

namespace Toolkit.Tests.Errors
{
    // Their texts come from the DotNetCAText rows with Action Errors, Key ItemMissing or ItemGone,
    // and Type Error.
    public class ItemMissingError : CAError
    {
        /// <summary>
        /// The parameters go to CAError, and the test expects the first to fill {0} in the
        /// DotNetCAText message, so row name a gives "Item a is missing".
        /// </summary>
        public ItemMissingError(params string[] parameters) : base(parameters) { }
    }

    /// <summary>
    /// Open inserts no DotNetCAText row for ItemGone, so the test expects this message to fall back
    /// to the key followed by each parameter in brackets, as in ItemGone [x] [y].
    /// </summary>
    public class ItemGoneError : CAError
    {
        public ItemGoneError(params string[] parameters) : base(parameters) { }
    }
}

namespace Toolkit.Tests
{
    /// <summary>
    /// Custom actions written as a library's caller writes them, over the rows of a table Item
    /// (Name, Value): a row whose Value is skip is left out, fail throws an exception and missing
    /// throws ItemMissingError.
    /// </summary>
    public class CAFrameworkTests
    {
        /// <summary>
        /// Each test gets its own new folder, which holds only that test's test.msi and
        /// install.log.
        /// </summary>
        private readonly string dir = TempFolder.Create();
        private string log;
        /// <summary>
        /// Handle returned by Host.Open, cast to IntPtr wherever an action or Session is built from
        /// it.
        /// </summary>
        private uint session;

        [Serializable]
        public class ItemRecord : SettingsRecord
        {
            /// <summary>
            /// ExecuteRecord reads this payload back in the deferred or rollback run; the base
            /// constructor takes the previous record, and the tests show the chain replayed newest
            /// first.
            /// </summary>
            public readonly string text;

            public ItemRecord(string text, SettingsRecord previous) : base(previous)
            {
                this.text = text;
            }
        }

        /// <summary>
        /// Column 2 (Value) decides: fail throws a plain exception, which the tests expect to end
        /// in InstallFailure and a FATAL EXIT log line; missing throws a CAError subclass, which
        /// escapes to the caller; skip returns false, so no records are built for that row; any
        /// other value is accepted.
        /// </summary>
        private static bool Accept(Record r)
        {
            if (r.GetString(2) == "fail")
                throw new InvalidOperationException("row " + r.GetString(1) + " failed");
            if (r.GetString(2) == "missing")
                throw new ItemMissingError(r.GetString(1));
            return r.GetString(2) != "skip";
        }

        /// <summary>
        /// One class serves both directions: doAdd separates Add/AddDeferred calls from
        /// Remove/RemoveRollback ones, and here it only changes the prefix ExecuteRecord writes.
        /// </summary>
        public class ItemAction : AddRemoveAction
        {
            /// <summary>
            /// Filled only by a deferred or rollback run; its entries and their order show which
            /// chain ran.
            /// </summary>
            public readonly List<string> executed = new List<string>();

            /// <summary>
            /// verboseLogging decides whether logV lines reach the log, as the logging test checks.
            /// </summary>
            public ItemAction(uint session, bool verboseLogging) : base((IntPtr)session, verboseLogging) { }

            /// <summary>
            /// Column 1 is Name and column 2 is Value, the indexes that Accept and the record
            /// builders read.
            /// </summary>
            protected override View GetView(Database db) { return db.OpenView("SELECT `Name`, `Value` FROM `Item`"); }
            protected override bool FilterRecord(Record r, bool doAdd) { return Accept(r); }
            /// <summary>
            /// The rollback chain carries "undo" texts and the action chain "do" texts, so executed
            /// shows which chain a run replayed.
            /// </summary>
            protected override SettingsRecord CreateRollbackRecord(Record r, SettingsRecord previous, bool doAdd) { return new ItemRecord("undo " + r.GetString(1), previous); }
            protected override SettingsRecord CreateActionRecord(Record r, SettingsRecord previous, bool doAdd) { return new ItemRecord("do " + r.GetString(1), previous); }

            protected override void ExecuteRecord(SettingsRecord record, bool doAdd, bool rollback)
            {
                executed.Add((doAdd ? "add: " : "remove: ") + ((ItemRecord)record).text + (rollback ? " (rollback)" : ""));
            }

            /// <summary>
            /// Exposes the protected log and logV to the tests; verbose messages go through logV.
            /// </summary>
            public void Log(string message, bool verbose)
            {
                if (verbose) logV(message); else log(message);
            }
        }

        public class ItemValidation : ValidateAddAction
        {
            /// <summary>
            /// Gets every row ValidateRecord sees, including ones FilterRecord later rejects.
            /// </summary>
            public readonly List<string> validated = new List<string>();
            public readonly List<string> executed = new List<string>();

            public ItemValidation(uint session) : base((IntPtr)session, false) { }

            protected override View GetView(Database db) { return db.OpenView("SELECT `Name`, `Value` FROM `Item`"); }
            protected override bool FilterRecord(Record r) { return Accept(r); }
            protected override SettingsRecord CreateRollbackRecord(Record r, SettingsRecord previous) { return new ItemRecord("undo " + r.GetString(1), previous); }
            protected override SettingsRecord CreateActionRecord(Record r, SettingsRecord previous) { return new ItemRecord("do " + r.GetString(1), previous); }

            /// <summary>
            /// Adds the name before calling Accept, so a row that throws still appears in
            /// validated.
            /// </summary>
            protected override void ValidateRecord(Record r)
            {
                validated.Add(r.GetString(1));
                // The result is ignored: a skip row passes validation, and only the exceptions
                // count.
                Accept(r);
            }

            protected override void ExecuteRecord(SettingsRecord record, bool rollback)
            {
                executed.Add(((ItemRecord)record).text + (rollback ? " (rollback)" : ""));
            }
        }

        /// <summary>
        /// Opens a package with the rows given as Name=Value, DotNetCAText's row for ItemMissing,
        /// and CustomActionData Items|method|assembly.
        /// </summary>
        private void Open(string method, params string[] rows)
        {
            // Each -i or -q is followed by its argument, and Package.Build quotes each as one
            // msibuild argument; the schema import has to come before the insert into
            // DotNetCAText.
            List<string> arguments = new List<string> {
                "-i", Package.Schema("DotNetCAText"),
                "-q", "INSERT INTO `DotNetCAText` (`Action`, `Key`, `Type`, `Message`) VALUES ('Errors', 'ItemMissing', 'Error', 'Item {0} is missing')",
                "-q", "CREATE TABLE `Item` (`Name` CHAR(72) NOT NULL, `Value` CHAR(72) PRIMARY KEY `Name`)" };
            foreach (string row in rows)
                arguments.AddRange(new[] { "-q", "INSERT INTO `Item` (`Name`, `Value`) VALUES ('" + row.Replace("=", "', '") + "')" });
            log = Path.Combine(dir, "install.log");
            // CustomActionData joins the name Items, the method and this test assembly's path with
            // |. The stored property names the tests read, such as AddItemsDeferred and
            // RemoveItemsRollback, combine the method with Items.
            session = Host.Open(Package.Build(dir, arguments.ToArray()), log, new[] { "CustomActionData=Items|" + method + "|" + GetType().Assembly.Location });
        }

        /// <summary>
        /// Hands the property that the immediate action stored on as CustomActionData.
        /// </summary>
        private void HandOn(string property)
        {
            Session installer = new Session((IntPtr)session);
            // A deferred action reads only CustomActionData, so the immediate step's stored
            // property has to be copied there before a new action object runs.
            installer.Property["CustomActionData"] = installer.Property[property];
        }

        [Fact]
        public void AddStoresTheAcceptedRowsAndAddDeferredRunsThemNewestFirst()
        {
            // A '|' in the stored records stays part of the payload.
            Open("Add", "a=ok", "b=skip", "c|d=ok");
            using (ItemAction action = new ItemAction(session, false))
                Assert.Equal(MSIError.Success, action.Add());
            // Add is expected to hide CustomActionData and both stored properties from the log by
            // appending each, after a semicolon, to MsiHiddenProperties.
            Assert.Equal(";CustomActionData;AddItemsDeferred;AddItemsRollback", new Session((IntPtr)session).Property["MsiHiddenProperties"]);

            HandOn("AddItemsDeferred");
            using (ItemAction action = new ItemAction(session, false))
            {
                Assert.Equal(MSIError.Success, action.AddDeferred());
                // b was skipped, and the accepted rows come back in reverse table order, c|d
                // before a, with the pipe in the name intact.
                Assert.Equal(new[] { "add: do c|d", "add: do a" }, action.executed);
            }
            Assert.Contains("Perform(True)", File.ReadAllText(log));
        }

        [Fact]
        public void RemoveRollbackRunsTheUndoChain()
        {
            Open("Remove", "a=ok", "b=ok");
            using (ItemAction action = new ItemAction(session, false))
                Assert.Equal(MSIError.Success, action.Remove());

            // Rollback of Remove replays the undo chain, so each entry has doAdd false and the
            // rollback flag set.
            HandOn("RemoveItemsRollback");
            using (ItemAction action = new ItemAction(session, false))
            {
                Assert.Equal(MSIError.Success, action.RemoveRollback());
                Assert.Equal(new[] { "remove: undo b (rollback)", "remove: undo a (rollback)" }, action.executed);
            }
        }

        [Fact]
        public void NoAcceptedRowLeavesNothingToRun()
        {
            Open("Add", "a=skip");
            using (ItemAction action = new ItemAction(session, false))
                Assert.Equal(MSIError.Success, action.Add());

            HandOn("AddItemsDeferred");
            using (ItemAction action = new ItemAction(session, false))
            {
                Assert.Equal(MSIError.Success, action.AddDeferred());
                // With its only row skipped, the stored chain is empty, yet AddDeferred still
                // returns Success.
                Assert.Empty(action.executed);
            }
        }

        [Fact]
        public void AFailureOtherThanCAErrorEndsInFatalExit()
        {
            Open("Add", "a=fail");
            // The plain exception is caught and turned into InstallFailure instead of reaching the
            // test.
            using (ItemAction action = new ItemAction(session, false))
                Assert.Equal(MSIError.InstallFailure, action.Add());
            Assert.Contains("FATAL EXIT: Fatal error in CAFrameworkNS", File.ReadAllText(log));
            Assert.Contains("row a failed", File.ReadAllText(log));
        }

        [Fact]
        public void CAErrorReadsItsTextFromDotNetCATextElseFallsBack()
        {
            Open("Add", "a=missing");
            using (ItemAction action = new ItemAction(session, false))
            {
                // A CAError is not caught: it is expected to leave Add, and no FATAL EXIT line is
                // logged for it.
                CAError error = Assert.Throws<ItemMissingError>(() => action.Add());
                Assert.Equal("Item a is missing", error.Message);
                Assert.Equal("ItemGone [x] [y]", new ItemGoneError("x", "y").Message);
            }
            Assert.DoesNotContain("FATAL EXIT", File.ReadAllText(log));
        }

        [Fact]
        public void MinimalActionPublishesItsSessionAndLogsVerboseOnlyWhenAsked()
        {
            Open("Add");
            using (ItemAction quiet = new ItemAction(session, false))
            {
                // SessionHolder.Session is expected to be set while an action object lives and
                // cleared by its Dispose.
                Assert.NotNull(SessionHolder.Session);
                quiet.Log("plain line", false);
                // With verboseLogging false this logV line is expected to be dropped.
                quiet.Log("hidden line", true);
            }
            Assert.Null(SessionHolder.Session);
            using (ItemAction verbose = new ItemAction(session, true))
                verbose.Log("verbose line", true);

            string text = File.ReadAllText(log);
            Assert.Contains("plain line", text);
            Assert.DoesNotContain("hidden line", text);
            Assert.Contains("verbose line", text);
        }

        [Fact]
        public void ValidateSeesEveryRowThenAddRunsTheAcceptedOnes()
        {
            Open("Add", "a=ok", "b=skip", "c=ok");
            using (ItemValidation action = new ItemValidation(session))
            {
                Assert.Equal(MSIError.Success, action.Validate());
                // b is listed too, because Validate sees rows that FilterRecord rejects.
                Assert.Equal(new[] { "a", "b", "c" }, action.validated);
                Assert.Equal(MSIError.Success, action.Add());
            }

            HandOn("AddItemsDeferred");
            using (ItemValidation action = new ItemValidation(session))
            {
                Assert.Equal(MSIError.Success, action.AddDeferred());
                // Only a and c passed FilterRecord, and they run newest first.
                Assert.Equal(new[] { "do c", "do a" }, action.executed);
            }
            HandOn("AddItemsRollback");
            using (ItemValidation action = new ItemValidation(session))
            {
                Assert.Equal(MSIError.Success, action.AddRollback());
                Assert.Equal(new[] { "undo c (rollback)", "undo a (rollback)" }, action.executed);
            }
        }

        [Fact]
        public void ValidateStopsAtTheFirstFailingRow()
        {
            Open("Add", "a=ok", "b=fail", "c=ok");
            using (ItemValidation action = new ItemValidation(session))
            {
                Assert.Equal(MSIError.InstallFailure, action.Validate());
                // Validate stops at b, so c is never seen.
                Assert.Equal(new[] { "a", "b" }, action.validated);
            }
            Assert.Contains("FATAL EXIT: Fatal error in CAFrameworkNS", File.ReadAllText(log));
        }
    }
}
