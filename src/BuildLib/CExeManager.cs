using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections;
using System.Xml.Serialization;

namespace BuildLib
{
    /// <summary>
    /// Summary description for CExeManager.
    /// </summary>
    public class CExeManager
    {
        /// <summary>
        /// Contains all normal outputs detected while running an exec
        /// </summary>
        public string StandardOutputs;

        /// <summary>
        /// List of strings designating normal output messages that should not
        /// be dumped in the Standard output dump (like normal script progression)
        /// </summary>
        protected string[] IgnoredOutputs = null;

        /// <summary>
        /// Contains all error outputs detected while running an exec.
        /// </summary>
        public string StandardErrors;

        /// <summary>
        ///  List of strings designating error output messages that should not
        /// be dumped in the Standard error dump.
        /// </summary>
        protected string[] IgnoredErrors = null;
        
        /// <summary>
        /// This is where the created process is ! The CProcessCaller takes care
        /// of the creation and destruction of the process. 
        /// </summary>
        protected CProcessCaller Caller;

        public CExeManager()
        {
        }

        /// <summary>
        /// Write the string 'text' to the file 'fileName'
        /// </summary>
        public void Serialize( string fileName, string text)
        {
            try
            {
                using(StreamWriter writer = new StreamWriter(fileName))
                {
                    writer.Write(text);
                }
            }
            catch(Exception e)
            {
                throw new CBuildException("IOException",e.Message);                    
            }
        }

        /// <summary>
        /// Write the current value of StandardOutputs to the file 'fileName'
        /// </summary>
        /// <param name="fileName"></param>
        public void SerializeOutputs(string fileName)
        {
            Serialize(fileName, StandardOutputs);
        }

        /// <summary>
        /// Filter messages received on ErrorLineReceived and OutputLineReceived events
        /// and return the line with a new line, or an empty string when filtered out
        /// </summary>
        /// <param name="lineText"></param>
        /// <param name="filter"></param>
        private string LineReceived( string lineText, string[] filter)
        {
            if (filter != null)
            {
                foreach (string text in filter)
                {
                    if(lineText.IndexOf(text) != -1)
                    {
                        return "";
                    }
                }
            }
            return lineText + Environment.NewLine;
        }
        
        /// <summary>
        /// Adds a received output line to StandardOutputs
        /// </summary>
        /// <param name="lineText"></param>
        public virtual void OnOutputLineReceived( string lineText)
        {
            StandardOutputs += LineReceived( lineText, IgnoredOutputs);
        }

        /// <summary>
        /// Adds a received error line to StandardErrors
        /// </summary>
        /// <param name="lineText"></param>
        public virtual void OnErrorLineReceived(string lineText)
        {
            // Filter if some messages must not be put in the StandardErrors output
            StandardErrors += LineReceived( lineText, IgnoredErrors);
        }        

        /// <summary>
        /// Write the current value of StandardErrors to the file 'fileName'
        /// </summary>
        /// <param name="fileName"></param>
        public void SerializeErrors(string fileName)
        {
            Serialize(fileName,StandardErrors);
        }

        /// <summary>
        /// Simple wrapper to start an exe when no standard entries and outputs needs to be directly redirected. 
        /// Wait until the end of the exe, and returns the exit code of the exe.
        /// </summary>
        /// <param name="WorkingDirectory"></param>
        /// <param name="ExeName"></param>
        /// <param name="ExeParameters"></param>
        /// <returns></returns>
        public static int Execute( string WorkingDirectory,  string ExeName,  string ExeParameters)
        {
            CExeManager emanager = new CExeManager();
            return emanager.StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    true, // RedirectStandardOutput
                                    true, // RedirectStandardError
                                    false, // RedirectStandardInput                       
                                    new CDefinitions(),
                                    new StringDictionary(),                                    
                                    0);
        }

        /// <summary>
        /// Simple wrapper to start an exe when no standard entries and outputs needs to be directly redirected.
        /// Wait until the end of the exe, and returns the exit code of the exe.
        /// </summary>
        public int StartExe(string WorkingDirectory,string ExeName, string ExeParameters)
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    true, // RedirectStandardOutput
                                    true, // RedirectStandardError
                                    false, // RedirectStandardInput                       
                                    new CDefinitions(),
                                    new StringDictionary(),  
                                    0);
        }

        /// <summary>
        /// Same as StartExe, with the logging category given by a CDefinitions.
        /// </summary>
        public int StartExe( string WorkingDirectory, string ExeName, string ExeParameters, CDefinitions definitions)
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    true, // RedirectStandardOutput
                                    true, // RedirectStandardError
                                    false, // RedirectStandardInput                       
                                    definitions,
                                    new StringDictionary(),
                                    0);

        }

        /// <summary>
        /// Same as StartExe, with the logging category given by a CDefinitions.
        /// StartExe will stop accordingly to timeout
        /// </summary>
        public int StartExeTimeout (string WorkingDirectory,
                                    string ExeName,
                                    string ExeParameters,
                                    CDefinitions definitions,
                                    int timeout)
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    true, // RedirectStandardOutput
                                    true, // RedirectStandardError
                                    false, // RedirectStandardInput                       
                                    definitions,
                                    new StringDictionary(),
                                    timeout);

        }

        /// <summary>
        /// Same as StartExe, with the logging category given by a CDefinitions.
        /// StartExe will stop accordingly to timeout
        /// </summary>
        public int StartExeTimeout (string WorkingDirectory,
                                    string ExeName,
                                    string ExeParameters,
                                    bool RedirectStandardOutput,
                                    bool RedirectStandardError,
                                    CDefinitions definitions,
                                    int timeout)
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    RedirectStandardOutput,
                                    RedirectStandardError,
                                    false, // RedirectStandardInput                       
                                    definitions,
                                    new StringDictionary(),
                                    timeout);

        }

        /// <summary>
        /// Before lining up the exe, EnvironmentVariables are set for the process
        /// </summary>
        public int StartExe( string WorkingDirectory, string ExeName, string ExeParameters, CDefinitions definitions, StringDictionary EnvironmentVariables)
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    true, // RedirectStandardOutput
                                    true, // RedirectStandardError
                                    false, // RedirectStandardInput                       
                                    definitions,
                                    EnvironmentVariables,
                                    0);

        }

        /// <summary>
        /// Starts the exe with the given redirections.
        /// Returns the return value of the exe.
        /// </summary>
        public int StartExe( string WorkingDirectory,
                            string ExeName,
                            string ExeParameters,
                            bool RedirectStandardOutput,
                            bool RedirectStandardError,
                            bool RedirectStandardInput,
                            CDefinitions definitions )
        {
            return StartExe(WorkingDirectory,
                                    ExeName,
                                    ExeParameters,
                                    RedirectStandardOutput,
                                    RedirectStandardError,
                                    RedirectStandardInput,
                                    definitions,                                    
                                    new StringDictionary(),
                                    0);
        }

        /// <summary>
        /// Before lining up the exe, EnvironmentVariables are set for the process
        /// Output and error messages are collected, skipping the ignored ones.
        /// StartExe will stop accordingly to timeout
        /// Returns the return value of the exe.
        /// </summary>
        public int StartExe( string WorkingDirectory,
                            string ExeName,
                            string ExeParameters,
                            bool RedirectStandardOutput,
                            bool RedirectStandardError,
                            bool RedirectStandardInput,
                            CDefinitions definitions,
                            StringDictionary EnvironmentVariables,
                            int timeout )
        {
            if (!System.IO.File.Exists(ExeName))
            {
                throw new CBuildException(String.Format("The executable does not exist", ExeName),ExeName);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = WorkingDirectory;
            startInfo.FileName = ExeName;
            startInfo.CreateNoWindow = false;
            startInfo.ErrorDialog = true;
            startInfo.Arguments = ExeParameters;
            startInfo.RedirectStandardError = RedirectStandardError;
            startInfo.RedirectStandardOutput = RedirectStandardOutput;
            startInfo.RedirectStandardInput = RedirectStandardInput;
            
            startInfo.UseShellExecute = false;

            // Environment variables are passed from the StringDictionary given to this method to the
            // System Variables of the ProcessStartInfo
            foreach (DictionaryEntry EnvVar in EnvironmentVariables)
            {
                if(startInfo.EnvironmentVariables.ContainsKey(EnvVar.Key.ToString()))
                    startInfo.EnvironmentVariables[EnvVar.Key.ToString()] = EnvVar.Value.ToString();
                else
                    startInfo.EnvironmentVariables.Add(EnvVar.Key.ToString(), EnvVar.Value.ToString());
            }
            // reset the outputs before calling the command, to make the command call fully reentrant
            StandardOutputs = "";
            StandardErrors = "";
            string cmd = startInfo.FileName + " " + startInfo.Arguments;
            CLogger.LogText("starting: " + cmd, definitions.CategorydebugHighLevel);
            Caller = new CProcessCaller(startInfo);
            Caller.StandardErrorReadLine += new CProcessCaller.StandardErrorReadLineHandler(this.OnErrorLineReceived);
            Caller.StandardOutputReadLine += new CProcessCaller.StandardOutputReadLineHandler(this.OnOutputLineReceived);
            if (!Caller.Start())
                throw new CBuildException("Error while starting process", "The process " + ExeName + " could not be started");
            
            int exitCode = Caller.WaitForReady(timeout);
            return exitCode;
        }
    }
}
