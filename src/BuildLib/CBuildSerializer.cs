/*
 * Keeps a set of CDefinitions in an XML file, choosing the path once at construction and then
 * saving or loading it with XmlSerializer. The path is the first command-line argument when that
 * is not an option, otherwise BuildData.xml in the current directory.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace BuildLib
{
    public class CBuildSerializer
    {
        public string XMLFileName;
        public bool XMLFileNameGiven;
        public CBuildSerializer()
        {
            XMLFileNameGiven = false;
            string[] args = Environment.GetCommandLineArgs();                        
            // args[0] is the program path, so args[1] is the first user argument; one starting
            // with '-' or '/' is an option, not a file name.
            if (args.Length > 1 && args[1][0] != '-' && args[1][0] != '/')
            {
                XMLFileName = args[1];
                XMLFileNameGiven = true;
            }
            if (!XMLFileNameGiven)
                XMLFileName = Environment.CurrentDirectory + "\\BuildData.xml";
        }
        public void Write(CDefinitions definitions)
        {
            using (StreamWriter writer = new StreamWriter (XMLFileName))
            {
                XmlSerializer ser = new XmlSerializer(typeof(CDefinitions));
                ser.Serialize(writer, definitions);
            }
        }

        public CDefinitions Read()
        {

            CDefinitions RetVal = new CDefinitions();
            // A missing default file gives the constructor defaults, but an explicitly named file
            // is opened anyway, so its absence raises an exception to the caller.
            if (XMLFileNameGiven || File.Exists(XMLFileName))
            {
              using (StreamReader reader = new StreamReader(XMLFileName))
              {
                    XmlSerializer ser = new XmlSerializer(typeof(CDefinitions));

                    RetVal = (CDefinitions)ser.Deserialize(reader);
                }
            }
            return RetVal;
        }
    }
}
