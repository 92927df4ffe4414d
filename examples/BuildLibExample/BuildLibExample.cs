/*
 * A build command written on BuildLib, as its callers write them:
 *   BuildLibExample run EXECUTABLE BUILDLOG ["ARGUMENTS"]
 * runs EXECUTABLE through CExeManager and prints its exit code and outputs, then the compiler and
 * linker messages that CVCCLogFileAnalyser finds in BUILDLOG.
 */
using System;
using BuildLib;

namespace BuildLibExample
{
    public class RunCommand : CCommand
    {
        public RunCommand()
        {
            // Main compares args[0] with this name, so "run" is the word the user types first.
            m_CommandName = "run";
        }

        public override string GetShortDescription()
        {
            return "run EXECUTABLE BUILDLOG [\"ARGUMENTS\"]";
        }

        public override string GetFullDescription()
        {
            return "Runs EXECUTABLE with ARGUMENTS and prints its exit code and outputs," + NL
                + "then the compiler and linker messages found in BUILDLOG.";
        }

        public override int Execute(string[] args)
        {
            // Parameters are taken in order after the command name: first the executable, then the
            // build log. A missing one throws CBuildException, which Main turns into exit code 1.
            string executable = getParameter(args, "the executable to run");
            string buildLog = getParameter(args, "the build log to analyse");
            // getOptionalParameter gives null when nothing is left, so a missing ARGUMENTS runs
            // the executable with an empty argument string.
            string arguments = getOptionalParameter(args) ?? "";

            CExeManager exeManager = new CExeManager();
            int exitCode = exeManager.StartExe(Environment.CurrentDirectory, executable, arguments);
            Console.WriteLine("Exit code: {0}", exitCode);
            Console.WriteLine("Standard output:" + NL + exeManager.StandardOutputs);
            Console.WriteLine("Standard errors:" + NL + exeManager.StandardErrors);

            CVCCLogFileAnalyser analyser = new CVCCLogFileAnalyser();
            string messages = analyser.getErrors(buildLog);
            // The count comes before the text. A log that does not exist gives an empty text and a
            // count of 0.
            Console.WriteLine("Messages in {0}: {1}{2}", buildLog, analyser.m_iNBMessages, messages);
            return exitCode;
        }

        static int Main(string[] args)
        {
            RunCommand command = new RunCommand();
            // "run /help" or "run -?" prints the usage and returns 0. A wrong command name, too
            // few arguments, or a help switch followed by more arguments returns 2. "run exe"
            // alone passes this check and then fails in Execute with 1.
            if (args.Length < 2 || args[0] != command.m_CommandName || CCommand.IsHelp(args[1]))
            {
                Console.WriteLine("BuildLibExample " + command.GetShortDescription() + NL + command.GetFullDescription());
                return args.Length == 2 && CCommand.IsHelp(args[1]) ? 0 : 2;
            }
            try
            {
                return command.Execute(args);
            }
            catch (CBuildException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
