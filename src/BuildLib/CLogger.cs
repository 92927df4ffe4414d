/*
 * Writes build log lines to the console and to the file at CDefinitions.OutputPath. Creating a
 * logger truncates that file. LogText then appends each line, but only when category is true;
 * otherwise the text is dropped.
 */
namespace BuildLib
{
    using System;
    using System.IO;

    public class CLogger
    {
        //Overloaded constructor
        public CLogger(string path)
        {
            // A StreamWriter opened without append overwrites the file, so disposing it at once
            // leaves the file empty.
            using (StreamWriter sw = new StreamWriter(CDefinitions.OutputPath))
            {
                //clear file
            }
        }
        
        public CLogger()
        {
            using (StreamWriter sw = new StreamWriter(CDefinitions.OutputPath))
            {
                //clear file
            }
        }

        public static void LogText(string Text, bool category)
        {
            if (category)
            {
                Console.WriteLine(Text);
                // Opened in append mode for each call, so earlier lines stay and the file is
                // closed again after every line.
                using (StreamWriter sw = new StreamWriter(CDefinitions.OutputPath, true))
                {
                    sw.WriteLine(Text);
                }
            }
        }

        public enum Category { normal, debug, debugHighLevel };
    }
}
