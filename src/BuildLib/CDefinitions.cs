/*
 * Holds serializable logging-category switches, normal on and both debug levels off by default,
 * plus static helpers for the output path, a timestamp string and environment-variable expansion.
 */
using System;

namespace BuildLib
{
#region VCC
    [Serializable]
    public class CDefinitions
    {
        /// <summary>
        /// The Normal Category is on
        /// </summary>
        public bool Categorynormal;

        /// <summary>
        /// The Debug Category is off
        /// </summary>
        public bool Categorydebug;
        
        /// <summary>
        /// The CategorydebugHighLevel Category is off
        /// </summary>
        public bool CategorydebugHighLevel;
        
        public CDefinitions()
        {
            Categorynormal = true;
            Categorydebug = false;
            CategorydebugHighLevel = false;
        }

        public static string OutputPath = "Build.txt";

        static public string getDateString()
        {
            System.DateTime now = System.DateTime.Now;
            // Gives the weekday name, day.month.year zero-padded, then hours:minutes:seconds on
            // the 24-hour clock.
            return string.Format("{0} {1:00}.{2:00}.{3:0000} - {4:00}:{5:00}:{6:00}", 
                now.DayOfWeek.ToString(), 
                now.Day, 
                now.Month, 
                now.Year,
                now.Hour,
                now.Minute,
                now.Second
                );
                
        }
        public static string ReplaceEnvironmentVariables( string text)
        {
            // Each call replaces the first %NAME% pair and recurses: "%TEMP%\x" splits into three
            // parts, so the token is replaced; text with fewer than two '%' is returned unchanged,
            // and the token of an unset variable is removed.
            string[] temp = text.Split('%');
            if (temp.Length > 2)
            {
                return ReplaceEnvironmentVariables (text.Replace("%" + temp[1] + "%", Environment.GetEnvironmentVariable(temp[1])));             
            }
            return text;
        }
    }
#endregion
}
