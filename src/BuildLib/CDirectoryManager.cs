/*
 * Static helpers that prepare, clear, move and copy directory trees for a build. The recursive
 * ones handle subdirectories before the files of the current level and build child paths by
 * joining with a backslash. Deletion resets file attributes before deleting so read-only files can
 * go, and reports failures to the console and optionally to an appended log file instead of
 * throwing. CreateWorkingDirectory always leaves an empty directory, whereas CopyWorkingDirectory
 * creates the destination only when missing, so existing content is merged.
 */
using System;
using System.IO;
namespace BuildLib
{
    /// <summary>
    /// Summary description for CDirectoryManager.
    /// </summary>
    public class CDirectoryManager
    {
        public CDirectoryManager()
        {

        }

        /// <summary>
        /// Removes the whole tree without logging failures to a file; they still go to the console.
        /// </summary>
        public static void DeleteWorkingDirectory(string WorkingDirectory)
        {
            DeleteWorkingDirectory(WorkingDirectory, null);
        }

        /// <summary>
        /// Deletes, in this directory and all below it, the files matching sFileName, which
        /// GetFiles treats as a pattern such as "*.obj"; directories are kept and a missing
        /// directory is ignored.
        /// </summary>
        public static void DeleteFiles(string WorkingDirectory, string sFileName, string sOutputFile)
        {
            if (!System.IO.Directory.Exists(WorkingDirectory))
            {
                return;
            }
            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                DeleteFiles(oSubDir.FullName, sFileName, sOutputFile);
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles(sFileName);

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                // Resetting attributes to Normal first lets File.Delete remove read-only files.
                File.SetAttributes(oFile.FullName, System.IO.FileAttributes.Normal);
                try{
                    File.Delete(oFile.FullName);
                }
                catch(System.Exception e)
                {
                    // A failed delete is reported and the loop goes on with the next file; the log
                    // file is opened in append mode each time, so earlier entries stay.
                    if (sOutputFile != null)
                    {
                        using (StreamWriter writer = new StreamWriter(sOutputFile, true))
                        {
                            writer.Write(e.ToString()); 
                        }
                    }
                    Console.WriteLine(e.ToString());  
                }
            }
        }

        /// <summary>
        /// Files are deleted one by one before the recursive Directory.Delete so their attributes
        /// can be reset first; any remaining failure is reported, not thrown, so the caller gets no
        /// signal whether the tree is gone.
        /// </summary>
        public static void DeleteWorkingDirectory(string WorkingDirectory, string sOutputFile)
        {
            if (!System.IO.Directory.Exists(WorkingDirectory))
            {
                return;
            }
            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                DeleteWorkingDirectory(oSubDir.FullName, sOutputFile);
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles();

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                File.SetAttributes(oFile.FullName, System.IO.FileAttributes.Normal);
                try{
                    File.Delete(oFile.FullName);
                }
                catch(System.Exception e)
                {
                    if (sOutputFile != null)
                    {
                        using (StreamWriter writer = new StreamWriter(sOutputFile, true))
                        {
                            writer.Write(e.ToString()); 
                        }
                    }
                    Console.WriteLine(e.ToString());  
                }
            }
            // Subdirectories were already removed by the recursive calls, so this mainly deletes
            // the emptied directory itself; if a file could not be deleted it fails and is
            // reported.
            try
            {
                Directory.Delete (WorkingDirectory, true);
            }
            catch(System.Exception e)
            {
                if (sOutputFile != null)
                {
                    using (StreamWriter writer = new StreamWriter(sOutputFile, true))
                    {
                        writer.Write(e.ToString());
                    }
                }
                Console.WriteLine(e.ToString());  
            }
        }
        /// <summary>
        /// Moves the contents of WorkingDirectory into Destination and then deletes the source.
        /// Nothing happens if the source is missing, or if Destination exists and
        /// bRemoveOldDestination is false; with it true the old destination is deleted first.
        /// </summary>
        public static void RenameWorkingDirectory(string WorkingDirectory, string Destination, bool bRemoveOldDestination)
        {
            if (!System.IO.Directory.Exists(WorkingDirectory))
            {
                return;
            }
            if (System.IO.Directory.Exists(Destination))
            {
                if (bRemoveOldDestination)
                {
                    DeleteWorkingDirectory(Destination);
                }
                else
                {
                    return;
                }
            }
            // Destination normally no longer exists here, so this creates it along with any
            // missing parents.
            CreateWorkingDirectory(Destination);

            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                // Whole subdirectories are moved in one step rather than recursed into, which
                // Directory.Move only allows on the same volume.
                Directory.Move(oSubDir.FullName, Destination + "\\" + oSubDir.Name);
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles();

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                Console.WriteLine("Move " + oFile.FullName + " to " + Destination + "\\" + oFile.Name);
                oFile.MoveTo(Destination + "\\" + oFile.Name);
            }
            // Only the emptied source remains, so this removes it.
            DeleteWorkingDirectory(WorkingDirectory);
        }
        
        /// <summary>
        /// Recursively copies every file into Destination, overwriting same-named files and keeping
        /// any others already there, because the destination is created only when missing.
        /// </summary>
        public static void CopyWorkingDirectory(string WorkingDirectory, string Destination)
        {
            if (!System.IO.Directory.Exists(Destination))
            {
                CreateWorkingDirectory(Destination);
            }
            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                CopyWorkingDirectory(oSubDir.FullName, Destination + "\\" + oSubDir.Name);
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles();

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                try
                {
                    FileInfo destFile = new FileInfo(Destination + "\\" + oFile.Name);
                    // File.Copy cannot overwrite a read-only target, so its attributes are reset
                    // first.
                    if (destFile.Exists)
                    {
                        destFile.Attributes = FileAttributes.Normal;
                    }
                    File.Copy(oFile.FullName, Destination + "\\" +oFile.Name,true);
                }
                catch (System.Exception e)
                {
                    // A failed copy is printed with the source path and the loop continues; errors
                    // from listing directories are not caught and propagate.
                    Console.WriteLine(string.Format("Exception received while copying {0}:{1}",oFile.FullName,e.Message));
                }
            }
        }

        /// <summary>
        /// Same as the overload below with read-only files included.
        /// </summary>
        public static bool CopyWorkingDirectoryConditionnal( string WorkingDirectory, string Destination, System.DateTime startDate, string[] Filter)
        {
            return CopyWorkingDirectoryConditionnal(WorkingDirectory, Destination, startDate, Filter, false);
        }

        /// <summary>
        /// Rebuilds Destination from the files of WorkingDirectory last written at or after
        /// startDate whose extension is not in Filter. Destination is deleted first at every level
        /// of the recursion, so files from an earlier run never remain. Returns true when this
        /// directory or any below it copied at least one file.
        /// </summary>
        public static bool CopyWorkingDirectoryConditionnal( string WorkingDirectory, string Destination, System.DateTime startDate, string[] Filter, bool ignoreReadOnly)
        {
            bool IsTheDirectoryArtifact = false;
            DeleteWorkingDirectory(Destination);

            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                if (CopyWorkingDirectoryConditionnal(oSubDir.FullName, Destination + "\\" + oSubDir.Name, startDate, Filter, ignoreReadOnly))
                    IsTheDirectoryArtifact = true;
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles();

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                bool doCopy = true;
                foreach (string filter in Filter)
                {
                    // Extension includes the dot and the comparison ignores case, so a filter
                    // ".pdb" excludes "a.PDB".
                    if (oFile.Extension.ToUpper() == filter.ToUpper())
                    {
                        doCopy = false;
                    }
                }

                if (doCopy)
                {
                    if (ignoreReadOnly && (oFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {    
                        doCopy = false;
                    }
                }

                // A file last written before startDate is skipped; one written exactly at
                // startDate is copied.
                if (File.GetLastWriteTime(oFile.FullName) < startDate)
                {
                    doCopy = false;
                }

                if (doCopy)
                {
                    // The folder is created only once a file qualifies, so subtrees with nothing
                    // to copy leave no empty folders; File.Copy without overwrite suffices because
                    // the folder was just cleared.
                    if (!System.IO.Directory.Exists(Destination))
                        CreateWorkingDirectory(Destination);
                    System.IO.File.Copy(oFile.FullName, Destination + "\\" + oFile.Name);
                    IsTheDirectoryArtifact = true;
                }
            }
            return IsTheDirectoryArtifact;
        }

        /// <summary>
        /// Same extension filtering without the date and read-only checks, and Destination is not
        /// cleared, so existing files are overwritten after their attributes are reset and
        /// unrelated ones stay. Returns whether anything was copied here or below.
        /// </summary>
        public static bool CopyWorkingDirectoryConditionnal( string WorkingDirectory, string Destination, string[] Filter)
        {
            bool IsTheDirectoryArtifact = false;
            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(WorkingDirectory);
            System.IO.DirectoryInfo[] oDirs = oDir.GetDirectories();

            foreach (System.IO.DirectoryInfo oSubDir in oDirs)
            {
                if (CopyWorkingDirectoryConditionnal(oSubDir.FullName, Destination + "\\" + oSubDir.Name,Filter))
                    IsTheDirectoryArtifact = true;
            }
            System.IO.FileInfo[] oFiles = oDir.GetFiles();

            foreach (System.IO.FileInfo oFile in oFiles)
            {
                bool doCopy = true;
                foreach (string filter in Filter)
                {
                    if (oFile.Extension.ToUpper() == filter.ToUpper())
                    {
                        doCopy = false;
                    }
                }
                if (doCopy)
                {
                    if (!System.IO.Directory.Exists(Destination))
                        CreateWorkingDirectory(Destination);
                    FileInfo destFile = new FileInfo(Destination + "\\"  + oFile.Name);
                    if (destFile.Exists)
                    {
                        destFile.Attributes = FileAttributes.Normal;
                    }
                    System.IO.File.Copy(oFile.FullName, Destination + "\\" + oFile.Name, true);
                    IsTheDirectoryArtifact = true;
                }
            }
            return IsTheDirectoryArtifact;
        }

        /// <summary>
        /// Guarantees an empty directory by deleting any existing one and recreating it;
        /// CreateDirectory also makes missing parents. Any exception is rethrown as a
        /// CBuildException carrying the original message.
        /// </summary>
        public static void CreateWorkingDirectory(string WorkingDirectory)
        {
            try
            {
                if (System.IO.Directory.Exists(WorkingDirectory))
                {
                    // Be sure to empty the old directory
                    DeleteWorkingDirectory(WorkingDirectory);
                }
                
                System.IO.Directory.CreateDirectory(WorkingDirectory);
            }
            catch (System.Exception e)
            {
                throw new CBuildException("IOException", e.Message);
            }
        }
    }
}
