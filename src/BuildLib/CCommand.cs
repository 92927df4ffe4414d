/*
 * Base for command-line commands: subclasses implement Execute and the two descriptions, and read
 * the argument array through a shared cursor. m_NextParameter starts at 1, and getParameter,
 * getOptionalParameter and getRestOfParameters each advance it, so the order of their calls
 * decides which argument each value comes from, while getOption only looks ahead without
 * consuming.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Xml.Serialization;


using System.Net.Security;
using System.Security.Principal;

namespace BuildLib
{
    /// <summary>
    /// Summary description for CCommand.
    /// </summary>
    public abstract class CCommand
    {
        public static string NL = Environment.NewLine;
        public string m_CommandName;
        protected int m_NextParameter; // This is the parameter being processed, meaning all previous paramters have been correcly identified and dealt with
        public abstract int Execute( string[] args);

        public abstract string GetShortDescription();
        public abstract string GetFullDescription();

        public static bool IsHelp( string sParameter)
        {
            // Help switches are compared after upper-casing, so "-help" and "/H" both count.
            switch ( sParameter.ToUpper())
            {
                case "-H":
                case "-?":
                case "/?":
                case "/H":
                case "-HELP":
                case "/HELP":                    
                    return true;
                default:
                    break;
            }
            return false;
        }

        protected bool getOption( string[] args, string sOptionName)
        {
            // Only arguments from the cursor onward are searched and none is consumed; the match
            // is exact and case-sensitive, so "-v" does not match "-V".
            for ( int i = m_NextParameter; i < args.Length; i++)
            {
                if( args[i] == "-" + sOptionName) return true;
                if( args[i] == "/" + sOptionName) return true;
            }
            return false;
        }

        protected string getParameter( string[] args, string sMessage)
        {
            if (args.Length <= m_NextParameter)
            {
                throw new CBuildException("Parameter missing",sMessage);
            }
            return args[m_NextParameter++];
        }

        protected string getOptionalParameter( string[] args)
        {
            if (args.Length <= m_NextParameter)
            {
                return null;
            }
            return args[m_NextParameter++];
        }

        protected SortedList getRestOfParameters( string[] args)
        {
            // Each argument is its own key, so duplicates collapse and the result is sorted:
            // remaining {"b","a","b"} gives keys a, b.
            SortedList sParameterList = new SortedList();

            while( m_NextParameter < args.Length)
            {
                string sParamItem = args[m_NextParameter++];
                sParameterList[sParamItem] = sParamItem;
            }
            return sParameterList;
        }

        public CCommand()
        {
            m_NextParameter = 1;
        }
    }
}
