/*
 * Turns a saved directory listing into an array of local paths.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BuildLib
{
    /// <summary>
    /// Summary description for CVSSTools.
    /// </summary>
    public class CVSSTools
    {
        public CVSSTools()
        {
        }

        // extract the VS subnodes list from a directory listing output
        public static string[] extractDirectories( string sSSDirectoryOutput, string sRoot)
        {
            string sDirectoryList = "";

            using (StreamReader oStreamReader = new StreamReader(sSSDirectoryOutput, true))
            {

                // The first line is skipped; of the rest only lines beginning with "$" are kept,
                // and every "$" in them is replaced by sRoot, so with root "R", "$/a" becomes
                // "R/a". Paths are joined with "|" and split back, so an empty result yields one
                // empty string.
                oStreamReader.ReadLine();
                string Separator = "$";
                String sLine;

                while ((sLine = oStreamReader.ReadLine()) != null)
                {
                    if (sLine.IndexOf(Separator) == 0)
                    {
                            
                        if (sDirectoryList != "")
                            sDirectoryList += "|";
                        sLine = sLine.Replace(Separator,sRoot);
                        sDirectoryList += sLine;
                    }
                }

            }
            char [] separators = {'|'};
            return sDirectoryList.Split(separators);
        }
    }
}
