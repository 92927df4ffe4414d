/*
 * xUnit facts that pin down what BuildLib does: command-line parsing, serialization, directory
 * copies, running processes, logging and build-log analysis. xUnit builds a new instance for each
 * fact, so each one gets its own folder from TempFolder.Create through the dir field, and Write
 * fills that folder with text files, creating any subfolders named in the relative path. Several
 * facts change process-wide state, such as the current directory, environment variables,
 * CDefinitions.OutputPath and LimitedLogger's statics. The process facts call /bin/sh, /bin/sleep
 * and /bin/true, so they need a Unix-like host.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using BuildLib;
using Xunit;

namespace Toolkit.Tests
{
    public class BuildLibTests
    {
        private readonly string dir = TempFolder.Create();

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void SerializerWritesAndReadsDefinitions()
        {
            // The test host's first argument is a switch, so the file is BuildData.xml in the
            // current folder.
            string current = Environment.CurrentDirectory;
            // The serializer fixes its file path when it is constructed: dir is current only for
            // the constructor, yet Write still writes into dir.
            Environment.CurrentDirectory = dir;
            CBuildSerializer serializer = new CBuildSerializer();
            Environment.CurrentDirectory = current;
            Assert.False(serializer.XMLFileNameGiven);
            // The two flags round-trip through the XML file, and the last assertion shows that
            // each property is stored as an element of its own name.
            serializer.Write(new CDefinitions { Categorydebug = true, Categorynormal = false });
            Assert.True(File.Exists(Path.Combine(dir, "BuildData.xml")));

            CDefinitions read = serializer.Read();
            Assert.True(read.Categorydebug);
            Assert.False(read.Categorynormal);
            Assert.Contains("<Categorydebug>true</Categorydebug>", File.ReadAllText(serializer.XMLFileName));
        }

        private class TestCommand : CCommand
        {
            public override int Execute(string[] args) { return 0; }
            public override string GetShortDescription() { return ""; }
            public override string GetFullDescription() { return ""; }
            public bool Option(string[] args, string name) { return getOption(args, name); }
            public string Parameter(string[] args) { return getParameter(args, "the input"); }
            public string OptionalParameter(string[] args) { return getOptionalParameter(args); }
            public SortedList Rest(string[] args) { return getRestOfParameters(args); }
        }

        [Fact]
        public void CommandReadsParametersAfterTheCommandName()
        {
            // Querying an option consumes nothing, so Parameter still returns "in.txt".
            // OptionalParameter then takes the next item even though it looks like a switch, after
            // which "-v" is no longer found. Rest takes "/q" and "b" as sorted keys and leaves
            // nothing, so OptionalParameter gives null and Parameter throws.
            string[] args = { "build", "in.txt", "-v", "/q", "b" };
            TestCommand command = new TestCommand();
            Assert.True(command.Option(args, "v"));
            Assert.True(command.Option(args, "q"));
            Assert.False(command.Option(args, "x"));
            Assert.Equal("in.txt", command.Parameter(args));
            Assert.Equal("-v", command.OptionalParameter(args));
            Assert.False(command.Option(args, "v"));
            Assert.Equal(new object[] { "/q", "b" }, new ArrayList(command.Rest(args).Keys).ToArray());
            Assert.Null(command.OptionalParameter(args));
            // Message joins Title and the description that was passed to getParameter.
            CBuildException missing = Assert.Throws<CBuildException>(() => command.Parameter(args));
            Assert.Equal("Parameter missing: the input", missing.Message);
            Assert.Equal("Parameter missing", missing.Title);
        }

        [Fact]
        public void HelpSwitchesAndActiveCommands()
        {
            // Only a switch form counts as help; a bare "help" does not.
            Assert.True(CCommand.IsHelp("/help"));
            Assert.True(CCommand.IsHelp("-?"));
            Assert.False(CCommand.IsHelp("help"));
            // With no arguments, or only a non-switch such as the data file, build is active;
            // -build alone does not make test active.
            Assert.True(new CCommandParameters(new string[0]).IsActive("build"));
            Assert.False(new CCommandParameters(new string[0]).IsActive("h"));
            Assert.True(new CCommandParameters(new[] { "BuildData.xml" }).IsActive("build"));
            Assert.True(new CCommandParameters(new[] { "-build", "/test" }).IsActive("test"));
            Assert.False(new CCommandParameters(new[] { "-build" }).IsActive("test"));
        }

        [Fact]
        public void DefinitionsExpandEnvironmentVariablesAndFormatTheDate()
        {
            Environment.SetEnvironmentVariable("TOOLKIT_TEST_ROOT", "/build");
            Environment.SetEnvironmentVariable("TOOLKIT_TEST_NAME", "app");
            Assert.Equal("/build/app/app.exe", CDefinitions.ReplaceEnvironmentVariables("%TOOLKIT_TEST_ROOT%/%TOOLKIT_TEST_NAME%/%TOOLKIT_TEST_NAME%.exe"));
            // A lone % with no closing partner stays as written.
            Assert.Equal("100% done", CDefinitions.ReplaceEnvironmentVariables("100% done"));
            // The pattern is a day name ending in "day", then day.month.year and
            // hours:minutes:seconds.
            Assert.Matches(@"^\w+day \d\d\.\d\d\.\d{4} - \d\d:\d\d:\d\d$", CDefinitions.getDateString());
        }

        [Fact]
        public void DirectoryManagerCopiesRenamesAndDeletesTrees()
        {
            string source = Path.Combine(dir, "src");
            Write("src/a.txt", "a");
            Write("src/sub/b.obj", "b");
            CDirectoryManager.CopyWorkingDirectory(source, Path.Combine(dir, "copy"));
            Assert.True(File.Exists(Path.Combine(dir, "copy", "sub", "b.obj")));

            // The pattern also reaches subfolders, and other files stay.
            CDirectoryManager.DeleteFiles(Path.Combine(dir, "copy"), "*.obj", null);
            Assert.False(File.Exists(Path.Combine(dir, "copy", "sub", "b.obj")));
            Assert.True(File.Exists(Path.Combine(dir, "copy", "a.txt")));

            // With true, the source folder is gone afterwards and its whole tree sits under the
            // new name.
            CDirectoryManager.RenameWorkingDirectory(Path.Combine(dir, "copy"), Path.Combine(dir, "moved"), true);
            Assert.False(Directory.Exists(Path.Combine(dir, "copy")));
            Assert.True(File.Exists(Path.Combine(dir, "moved", "a.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "moved", "sub")));

            // Creating a working folder that already exists empties it rather than failing.
            CDirectoryManager.CreateWorkingDirectory(Path.Combine(dir, "moved"));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "moved")));
            CDirectoryManager.DeleteWorkingDirectory(source);
            Assert.False(Directory.Exists(source));
        }

        [Fact]
        public void ConditionalCopiesFilterByExtensionReadOnlyAndDate()
        {
            string source = Path.Combine(dir, "src");
            Write("src/new.txt", "n");
            Write("src/skip.obj", "o");
            File.SetAttributes(Write("src/sub/locked.txt", "l"), FileAttributes.ReadOnly);
            // The old file is dated two days back, so the copy below, cut off at one day back,
            // leaves it out.
            File.SetLastWriteTime(Write("src/old/old.txt", "old"), DateTime.Now.AddDays(-2));
            // The filter is matched ignoring case, so ".OBJ" excludes skip.obj.
            string[] filter = { ".OBJ" };

            string dated = Path.Combine(dir, "dated");
            // Only new.txt is copied here, and the folders that would stay empty (sub, old) are
            // not created. The call returns true because something was copied; the old folder on
            // its own copies nothing and returns false.
            Assert.True(CDirectoryManager.CopyWorkingDirectoryConditionnal(source, dated, DateTime.Now.AddDays(-1), filter, true));
            Assert.True(File.Exists(Path.Combine(dated, "new.txt")));
            Assert.False(File.Exists(Path.Combine(dated, "skip.obj")));
            Assert.False(Directory.Exists(Path.Combine(dated, "sub")));
            Assert.False(Directory.Exists(Path.Combine(dated, "old")));
            Assert.False(CDirectoryManager.CopyWorkingDirectoryConditionnal(Path.Combine(source, "old"), Path.Combine(dir, "none"), DateTime.Now.AddDays(-1), filter));

            string all = Path.Combine(dir, "all");
            // Without a date, every file except the filtered ones is copied, including the
            // read-only file and the old one.
            Assert.True(CDirectoryManager.CopyWorkingDirectoryConditionnal(source, all, filter));
            Assert.True(File.Exists(Path.Combine(all, "sub", "locked.txt")));
            Assert.True(File.Exists(Path.Combine(all, "old", "old.txt")));
            Assert.False(File.Exists(Path.Combine(all, "skip.obj")));
            Assert.True(CDirectoryManager.CopyWorkingDirectoryConditionnal(source, all, filter));
        }

        private class FilteringExeManager : CExeManager
        {
            public FilteringExeManager()
            {
                // Lines carrying these texts are dropped from the collected outputs; here both
                // texts sit at the start of a line.
                IgnoredOutputs = new[] { "progress" };
                IgnoredErrors = new[] { "note:" };
            }
        }

        [Fact]
        public void ExeManagerCollectsOutputsLessIgnoredLines()
        {
            CExeManager manager = new FilteringExeManager();
            StringDictionary environment = new StringDictionary();
            // StringDictionary keeps its keys in lower case.
            environment["toolkit_test_value"] = "from environment";
            // Of the five echoed lines, "progress 50%" and "note: x" are filtered out. The
            // variable's value comes from the passed dictionary, and exit 3 becomes the return
            // value. Each kept line ends with Environment.NewLine.
            int exitCode = manager.StartExe(dir, "/bin/sh", "-c \"echo out; echo progress 50%; echo $toolkit_test_value; echo note: x >&2; echo err >&2; exit 3\"",
                new CDefinitions(), environment);

            Assert.Equal(3, exitCode);
            string nl = Environment.NewLine;
            Assert.Equal("out" + nl + "from environment" + nl, manager.StandardOutputs);
            Assert.Equal("err" + nl, manager.StandardErrors);
            manager.SerializeOutputs(Path.Combine(dir, "out.txt"));
            manager.SerializeErrors(Path.Combine(dir, "err.txt"));
            Assert.Equal(manager.StandardOutputs, File.ReadAllText(Path.Combine(dir, "out.txt")));
            Assert.Equal(manager.StandardErrors, File.ReadAllText(Path.Combine(dir, "err.txt")));
        }

        [Fact]
        public void ExeManagerKillsAProcessPastItsTimeoutAndRejectsAMissingExecutable()
        {
            // A 300 ms limit kills the 10-second sleep and throws with the title "Process killed";
            // /bin/true finishes within 5000 ms and returns 0.
            CBuildException killed = Assert.Throws<CBuildException>(() =>
                new CExeManager().StartExeTimeout(dir, "/bin/sleep", "10", new CDefinitions(), 300));
            Assert.Equal("Process killed", killed.Title);
            Assert.Equal(0, new CExeManager().StartExeTimeout(dir, "/bin/true", "", new CDefinitions(), 5000));

            string missing = Path.Combine(dir, "missing");
            // The message is "title: path"; splitting only at the first ": " keeps the path whole.
            Assert.Equal(missing, Assert.Throws<CBuildException>(() => CExeManager.Execute(dir, missing, "")).Message.Split(new[] { ": " }, 2, StringSplitOptions.None)[1]);
        }

        [Fact]
        public void LoggerEmptiesItsFileAndWritesOnlyActiveCategories()
        {
            // OutputPath is static, so this sets the file for every later CLogger call. The file
            // starts as "old" to show that construction empties it.
            CDefinitions.OutputPath = Write("Build.txt", "old");
            new CLogger();
            CLogger.LogText("shown", true);
            CLogger.LogText("hidden", false);
            // A fresh CDefinitions has Categorynormal set to true, so this line is written.
            CLogger.LogText("also shown", new CDefinitions().Categorynormal);
            Assert.Equal(new[] { "shown", "also shown" }, File.ReadAllLines(CDefinitions.OutputPath));
        }

        [Fact]
        public void LogAnalyserReportsMessagesLessIgnoredWarnings()
        {
            string log = Write("build.log",
                "1>------ Build started: Project: Core, Configuration: Debug ------",
                "1>core.cpp(3) : error C2065: 'x' : undeclared identifier",
                "1>link : warning LNK4099: PDB 'vc.pdb' was not found",
                "1>core.cpp(9) : warning C4101: 'y' : unreferenced local variable",
                "1>Build log was saved at \"file://BuildLog.htm\"",
                "2>------ Build started: Project: App, Configuration: Debug ------",
                "2>LINK : fatal error LNK1104: cannot open file 'core.lib'");
            CVCCLogFileAnalyser analyser = new CVCCLogFileAnalyser();
            string errors = analyser.getErrors(log);

            // The report begins at its first dashed heading and leaves LNK4099 out, though the
            // count is 4.
            Assert.Equal(4, analyser.m_iNBMessages);
            string report = errors.Substring(errors.IndexOf("-----------------"));
            Assert.DoesNotContain("LNK4099", report);
            // Each message follows the "Build started" line of its project, which tells which
            // project it came from.
            Assert.Contains("----------------- error C(s) : -----------------" + Environment.NewLine
                + "1>------ Build started: Project: Core, Configuration: Debug ------" + Environment.NewLine
                + "1>core.cpp(3) : error C2065", report);
            Assert.Contains("1>Build log was saved at", report);
            Assert.Contains("Project: App, Configuration: Debug ------" + Environment.NewLine + "2>LINK : fatal error LNK1104", report);
            // A missing log gives an empty string and resets the count from 4 to 0.
            Assert.Equal("", analyser.getErrors(Path.Combine(dir, "none.log")));
            Assert.Equal(0, analyser.m_iNBMessages);
        }

        [Fact]
        public void SourceControlListingGivesItsFolders()
        {
            // Lines ending in ":" name folders. The root "$/Project:" is not returned, other lines
            // are skipped, and "$" becomes the given root with the colon kept.
            string listing = Write("dir.txt", "$/Project:", "$/Project/Src:", "file.cs", "$/Project/Doc:", "", "2 item(s)");
            Assert.Equal(new[] { "/work/Project/Src:", "/work/Project/Doc:" }, CVSSTools.extractDirectories(listing, "/work"));
        }

        [Fact]
        public void LimitedLoggerRotatesItsBackups()
        {
            // LimitedLogger names its default log after the entry assembly, which a program has and
            // the test host lacks: it runs in a domain that has run a program.
            AppDomain program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            // This runs ServiceInstallHost's Main with no arguments, which prints its usage; it
            // only gives the domain an entry assembly.
            program.ExecuteAssembly(typeof(ServiceInstallHost.Host).Assembly.Location);
            string log = Path.Combine(dir, "limited.log");
            // The callbacks read the path from domain data rather than capturing log, since a
            // capturing lambda's closure object would have to cross into the other domain.
            program.SetData("log", log);
            program.DoCallBack(() => {
                LimitedLogger.LogFile = (string)AppDomain.CurrentDomain.GetData("log");
                // The limit is so small that each later line first moves the current file to the
                // next backup: first ends in .1.txt, second in .2.txt, and third stays in the log.
                LimitedLogger.BackupFilesSize = 10;
                LimitedLogger.NBBackupFiles = 2;
                LimitedLogger.WriteLine("first");
                LimitedLogger.WriteLine("second");
                LimitedLogger.WriteLine("third");
            });
            Assert.EndsWith(" | first", File.ReadAllText(log + ".1.txt").TrimEnd());
            Assert.EndsWith(" | second", File.ReadAllText(log + ".2.txt").TrimEnd());
            Assert.EndsWith(" | third", File.ReadAllText(log).TrimEnd());

            // Both backups exist: the older one is overwritten.
            File.SetLastWriteTime(log + ".1.txt", DateTime.Now.AddHours(-1));
            // With both backups present, the older .1.txt is overwritten with third, and the log
            // holds fourth alone.
            program.DoCallBack(() => LimitedLogger.WriteLine("fourth"));
            // Unloading drops the LimitedLogger settings, which lived only in that domain.
            AppDomain.Unload(program);
            Assert.EndsWith(" | third", File.ReadAllText(log + ".1.txt").TrimEnd());
            Assert.EndsWith(" | second", File.ReadAllText(log + ".2.txt").TrimEnd());
            Assert.Single(File.ReadAllLines(log));
        }

        [Fact]
        public void BuildExceptionKeepsItsTitleApart()
        {
            // Message is the title, then ": ", then the text; Title keeps only the first argument.
            CBuildException e = new CBuildException("IOException", "disk full");
            Assert.Equal("IOException: disk full", e.Message);
            Assert.Equal("IOException", e.Title);
        }
    }
}
