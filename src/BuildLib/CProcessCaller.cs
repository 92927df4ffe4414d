/*
 * Runs one process from a prepared ProcessStartInfo and relays each line of its redirected output
 * and error streams to subscribers through events. Start launches the process and gives each
 * redirected stream its own reader thread, so a full pipe on one stream cannot block the other;
 * handlers are called on those threads. WaitForReady then blocks until exit or timeout and, on
 * exit, until both readers have drained. Handlers must be attached before Start, since lines read
 * while no handler is attached are dropped.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BuildLib
{
    public class CProcessCaller
    {
        public delegate void StandardOutputReadLineHandler(string lineText);
        public delegate void StandardErrorReadLineHandler(string lineText);

        private ProcessStartInfo startInfo;
        private Process process;

        protected Thread ErrorThread;
        protected Thread OutputThread;


        public CProcessCaller(ProcessStartInfo startInfo)
        {
            this.startInfo = startInfo;
        }

        public Process Process{
            get {
                return process;
            }
        }

        public bool Start()
        {
            // Process.Start can return null when no new process is started; this is reported as
            // false rather than as an exception.
            process = Process.Start(startInfo);
            if (process == null)
            {
                return false;
            }
            if (process.StartInfo.RedirectStandardError)
            {
                ErrorThread = new Thread(new ThreadStart(MonitorStandardError));
                ErrorThread.Start();
            }
            if (process.StartInfo.RedirectStandardOutput) {
                OutputThread = new Thread(new ThreadStart(MonitorStandardOutput));
                OutputThread.Start();
            }
            return true;
        }

        public void Stop()
        {
            // Standard input is closed before Kill, and Kill is followed by WaitForExit so Close
            // runs on an exited process.
            if (!process.HasExited)
            {
                if(process.StartInfo.RedirectStandardInput)
                {
                    process.StandardInput.Close();
                }
                process.Kill();
                process.WaitForExit();
                process.Close();
            }
        }
        // Specify the callback method when a new line is received in the standard output stream
        public event StandardOutputReadLineHandler StandardOutputReadLine;
        public event StandardErrorReadLineHandler StandardErrorReadLine;

        // Monitoring of the standard output
        private void MonitorStandardOutput()
        {
            // Reading stops at end of stream, which comes when the process exits; exceptions, such
            // as those from a killed process, end reading silently here, while the error reader
            // prints them.
            try{
                string lineReceived = process.StandardOutput.ReadLine();
                while(lineReceived != null)
                {
                        if(StandardOutputReadLine != null)
                            StandardOutputReadLine(lineReceived);
                        lineReceived = process.StandardOutput.ReadLine();
                }
            }
            catch (Exception){/*this exception is expected when the process is killed*/ }
        }
        // Monitoring of the standard error
        private void MonitorStandardError()
        {
            try {
                string lineReceived = process.StandardError.ReadLine();
                while (lineReceived != null) {
                    if (StandardErrorReadLine != null) 
                        StandardErrorReadLine(lineReceived);
                    lineReceived = process.StandardError.ReadLine();
                }
            } catch (Exception e) {
                Console.WriteLine("Exception :" + e.Message + e.StackTrace);
            }
        }

        public void WriteStandardInput(string text)
        {
            process.StandardInput.Write(text);
        }

        public void WriteStandardInputLine(string textLine)
        {
            process.StandardInput.WriteLine(textLine);
        }

        // Put the main thread in pause state, while the process is not terminated
        public int WaitForReady(int timeout)
        {
            // A timeout of zero or less waits without limit; a positive one is in milliseconds,
            // and if it expires the process is killed and a CBuildException naming the command is
            // thrown.
            bool bProcessFinished = true;

            if (timeout > 0)
            {
                bProcessFinished = process.WaitForExit(timeout);
            }
            else
            {
                process.WaitForExit();
            }

            int RetVal;
            if (bProcessFinished)
            {
                // The process has finished

                RetVal = process.ExitCode;

                // Wait for the threads to complete
                bool bIamWaiting = false;
                // The exit code is read first, then the reader threads are polled every 100 ms so
                // every line of output has reached the handlers before the caller sees the result.
                do
                {
                    bIamWaiting = false;
                    Thread.Sleep(100);

                    if (ErrorThread != null)
                        if (ErrorThread.IsAlive)
                            bIamWaiting = true;
                    if (OutputThread != null)
                        if (OutputThread.IsAlive)
                            bIamWaiting = true;

                } while (bIamWaiting);
            }
            else
            {
                process.Kill();
                throw new BuildLib.CBuildException("Process killed", string.Format("{0} {1}",startInfo.FileName,startInfo.Arguments));
            }
            process.Close();
            // Result of the process
            return RetVal;
        }
    }
}
