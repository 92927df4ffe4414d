/*
 * Scans a compiler and linker build log for error and warning lines and returns them as a report
 * grouped by pattern, counting them in m_iNBMessages. Each line, after NUL characters are removed,
 * is checked against the patterns in m_Messages, and matches containing any entry of
 * m_IgnoredMessages are dropped. Lines announcing a project start a new section so each reported
 * message follows its project line, and the saved build log location is added once messages have
 * been found in that project.
 */
using System.IO;
using System;

namespace BuildLib
{  
  /// <summary>
  /// Summary description for CVCCLogFileAnalyser.
  /// </summary>
  public class CVCCLogFileAnalyser
  {
    #region Static variables
    /// <summary>
    /// Patterns overlap: " : fatal error LNK" also contains "error LNK", and ": warning" covers
    /// every warning, so one line can match several entries.
    /// </summary>
    private static string[] m_Messages = {" : fatal error C",
                                          "FATAL:",                  
                                          "error C","error RC", "error LGHT", " : fatal error LNK", "error LNK", ": warning"};
    
    private static string[] m_IgnoredMessages = { ": warning LNK4006"
                                               , ": warning LNK4086"
                                               , ": warning LNK4089"
                                               , ": warning LNK4099"
                                               , ": warning LNK4199"
                                               , ": warning LNK4204"
                                               , ": warning LNK4221"
                                               , ": warning TI0000 "
                                               , ": warning TI3015"
                                               , ": warning C4996"
                                               , "warning CS1591" };
    private static string m_projectStarted = "started: Project:";
    private static string m_BuildLogTag = "Build log was saved at";
    #endregion

    /// <summary>
    /// Number of Messages that has been detected. Should only be accessed after a call to getErrors
    /// </summary>
    public int m_iNBMessages;

    public CVCCLogFileAnalyser()
    {
      m_iNBMessages = 0;
    }

    /// <summary>
    /// Removes all characters that are equal to NULL (prevents exceptions)
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static string removeNULLs(string text)
    {
      // Built one character at a time, so each kept character creates a new string.
      string retVal = "";
      for (int i = 0; i < text.Length; i++)
      {
        if (text[i] != '\0')
        {
          retVal += text[i];
        }
      }
      return retVal;
    }

    /// <summary>
    /// Extract the compiler and linker messages 
    /// </summary>
    /// <param name="LogFile"></param>
    /// <returns></returns>
    public string getErrors(string LogFile)
    {
      // The report always starts with a newline and the lists of searched and ignored patterns,
      // even when no message is found; a missing log gives an empty string and a count of zero.
      string sErrors = Environment.NewLine;
      m_iNBMessages = 0;
      if (!File.Exists(LogFile))
      {
        return "";
      }

      try
      {
        int nNbLinesAfterMessage = 0;
        sErrors += "Searched messages: " + Environment.NewLine;
        foreach (string msg in m_Messages)
        {
          sErrors += "- \"" + msg + "\"" + Environment.NewLine;
        }


        sErrors += "Ignored messages:  " + Environment.NewLine;
        foreach (string msg in m_IgnoredMessages)
        {
          sErrors += "- \"" + msg + "\"" + Environment.NewLine;
        }

        // The file is reread once per pattern, so a line matching two patterns, such as "x : fatal
        // error LNK1120", is reported under both headings and counted twice.
        foreach (string msg in m_Messages)
        {
          bool bmsgFound = false;
          using (StreamReader myReader = new StreamReader(LogFile))
          {
            string ProjectLine = "";

            bool bProjectLineAdded = false;
            string line;
            while ((line = myReader.ReadLine()) != null)
            {
              string processedLine = removeNULLs(line);
              // The project line, its added flag and the count of messages since it are reset
              // here, so each project's line appears at most once per pattern section.
              if (processedLine.IndexOf(m_projectStarted) != -1)
              {
                // Keep a record of the project that is being processed
                ProjectLine = processedLine;
                bProjectLineAdded = false;
                nNbLinesAfterMessage = 0;
              }
              // Dump the build log location once a message has been found in the project
              if ((nNbLinesAfterMessage > 0) && (processedLine.IndexOf(m_BuildLogTag) != -1))
              {
                sErrors += processedLine + Environment.NewLine;
              }
              if (processedLine.IndexOf(msg) != -1)
              {
                // We have found a message... is it ignored ?
                bool bIgnored = false;
                foreach (string Ignoredmsg in m_IgnoredMessages)
                {
                  if (processedLine.IndexOf(Ignoredmsg) != -1)
                  {
                    bIgnored = true;
                  }
                }
                if (bIgnored == false)
                {
                  // It is not ignored, write the message !
                  m_iNBMessages++;

                  // The heading is written only at the first unignored match, so patterns with no
                  // hits leave no section; a message before any project line is preceded by an
                  // empty line.
                  if (bmsgFound == false)
                  {
                    sErrors += "----------------- " + msg + "(s) : -----------------" + Environment.NewLine;
                    bmsgFound = true;
                  }
                  if (!bProjectLineAdded)
                  {
                    sErrors += ProjectLine + Environment.NewLine;
                    bProjectLineAdded = true;
                  }
                  nNbLinesAfterMessage++;

                  sErrors += processedLine + Environment.NewLine;
                }
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        throw new CBuildException("Exception while reading the Log File " + LogFile, e.ToString());
      }
      return sErrors;
    }
  }
}
