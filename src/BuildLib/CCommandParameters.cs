/*
 * Decides from the raw argument array whether a named command should run.
 */
using System;

namespace BuildLib
{
    public class CCommandParameters
    {
        private string[] args;
        public CCommandParameters(string[] iArgs)
        {
            args = iArgs;
        }
        public bool IsActive(string command)
        {
            // With no arguments, or only one that is not an option, such as a file name, every
            // command except H is active; otherwise only one passed as "/name" or "-name", matched
            // case-sensitively, is.
            if (args.Length == 0 && command.ToUpper() != "H")
            {
                return true;
            }
            if (args.Length == 1 && command.ToUpper() != "H")
            {
                if (args[0][0] != '-' && args[0][0] != '/')
                {
                    return true;
                }
            }
            foreach (string arg in args)
            {
                string[] seps = { "/", "-" };
                foreach (string sep in seps)
                {
                    if ((sep + command) == arg)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
