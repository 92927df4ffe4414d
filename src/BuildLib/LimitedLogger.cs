using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;

namespace BuildLib
{
  /// <summary>
  /// Writes timestamped lines to a log file of limited size, with rotating backups.
  /// </summary>
  public class LimitedLogger
  {
    #region Variables
    private static object _lockThis = new object();

    private static int _BackupFilesSize = 512000;
    private static int _NBBackupFiles = 10;
    private static string _LogFile = new FileInfo(Assembly.GetEntryAssembly().Location).FullName + ".log";
    #endregion
    #region Properties
    /// <summary>
    /// Set the size at which a log file is backed up.
    /// </summary>
    public static int BackupFilesSize { set { _BackupFilesSize = value;} }

    /// <summary>
    /// Set the Number of backup files
    /// </summary>
    public static int NBBackupFiles { set { _NBBackupFiles = value; } }

    /// <summary>
    /// Set the name of the log file to use.
    /// </summary>
    public static string LogFile { set { _LogFile = value; } }
    #endregion
    /// <summary>
    /// Backs up the log file if it is over the limit size set by BackupFilesSize.
    /// Uses the NBBackupFiles to know when to loop the log back on its self.
    /// </summary>
    /// <returns>true if the main log file is appended to, false if it was backed up and must be restarted</returns>
    private static bool backupOldlogFile()
    {
      FileInfo mainFileInfo = new FileInfo(_LogFile);

      // Backup the old log to the first free backup file, or else to the oldest one (will overwrite)
      bool useMainFile = true;
      if (mainFileInfo.Exists && mainFileInfo.Length > _BackupFilesSize)
      {
        FileInfo fileInfoToUse = null;
        useMainFile = false;
        for (int i = 1; i <= _NBBackupFiles; i++)
        {
          string filename = string.Format("{0}.{1}.txt", mainFileInfo.FullName, i);
          FileInfo backupLogFileInfo = new FileInfo(filename);
          if (!backupLogFileInfo.Exists)
          {
            fileInfoToUse = backupLogFileInfo;
            break;
          }
          else
          {
            if (fileInfoToUse == null)
            {
              fileInfoToUse = backupLogFileInfo;
            }
            else
            {
              if (backupLogFileInfo.LastWriteTime < fileInfoToUse.LastWriteTime)
              {
                fileInfoToUse = backupLogFileInfo;
              }
            }
          }
        }
        // With no backup files the log is restarted without a copy.
        if (fileInfoToUse != null)
          mainFileInfo.CopyTo(fileInfoToUse.FullName, true);
      }
      return useMainFile;
    }


    public static void WriteLine(string text)
    {
      lock (_lockThis)
      {
        // Backup the old log if the file is too big
        bool append = backupOldlogFile();

        using (StreamWriter writer = new StreamWriter(_LogFile, append))
        {
          Console.WriteLine("{0} | {1}", DateTime.Now, text); ;
          writer.WriteLine("{0} | {1}", DateTime.Now, text);
          writer.Close();
        }
      }
    }

  }

}
