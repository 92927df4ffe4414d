/*
 * Persists the record chains built in the immediate installer phase so the deferred and rollback
 * phases can run them. storeSettings serializes each chain with SoapFormatter and writes it into a
 * session property named from fields of the current CustomActionData. The property value is that
 * CustomActionData with the payload appended after a '|'. loadSettings later reads the fourth
 * '|'-separated field of CustomActionData and deserializes it. SessionHolder keeps one
 * process-wide session so code without a session argument, such as error message lookup, can reach
 * the installer.
 */
namespace CAFrameworkNS
{
    using Fenriren.MSI;
    using System.Runtime.Serialization.Formatters.Soap;
    using System;
    using System.IO;
    using System.Text;
    using System.Reflection;
    using System.Collections;
    using System.Runtime.Serialization;

    /*
     * Because this is a Serializeable class it must be identical
     * in the 'CustomActionData' as in the DLL.
     * Changes on this classes properties without changing this class in
     * CTCompiler's Macros (_SettingsRecord, etc.) will cause serialization
     * errors in SoapFormatter.Deserialize()
     */

    [Serializable]
    public class SettingsRecord
    {
        /// <summary>
        /// Links to the record built before this one; a chain is walked from its newest record back
        /// to null.
        /// </summary>
        public readonly SettingsRecord previous;

        public SettingsRecord() {
            this.previous = null;
        }

        public SettingsRecord(SettingsRecord previous) {
            this.previous = previous;
        }
    }

    public class SessionHolder
    {
        /// <summary>
        /// Static, so the whole process shares one session at a time and the latest assignment
        /// wins.
        /// </summary>
        private static Session session;

        public static Session Session {
            get {
                return session;
            }
            set {
                session = value;
            }
        }
    }

    public class CAFramework
    {
        /*
         * if item is not in property :, then append item
         */
        private static void addToListProperty(Session session, String property, String item) {
            // Splits the current value on semicolons and appends the item only when absent: A;B
            // plus C gives A;B;C, while A;B plus B leaves it unchanged.
            ArrayList items = new ArrayList(session.Property[property].Split(';'));
            if (!items.Contains(item))
                session.Property[property] = session.Property[property] + ";" + item;
        }

        public static void storeSettings(Session session, SettingsRecord actionRecord, SettingsRecord rollbackRecord) {
            /*
             * This function encodes the SettingsRecord structures
             * in the sessions CustomActionData property using a SoapFormatter.
             * Note that actionRecord is stored in:
             *     prefix + ":" + name + "Deferred"
             * while rollbackRecord can be found in:
             *    prefix + ":" + name + "Rollback"
             */

            String[] tokens = tokenizeCAD(session);

            // tell msi to hide these properties from the log
            addToListProperty(session, "MsiHiddenProperties", "CustomActionData");
            // Property names join the method and assembly names of CustomActionData with a suffix:
            // for data x|y|z the names are yxDeferred and yxRollback.
            addToListProperty(session, "MsiHiddenProperties", tokens[(int)CADTokens.MethodName] + tokens[(int)CADTokens.AssemblyName] + "Deferred");
            addToListProperty(session, "MsiHiddenProperties", tokens[(int)CADTokens.MethodName] + tokens[(int)CADTokens.AssemblyName] + "Rollback");

            // Store actionRecord
            SoapFormatter formatter = new SoapFormatter();

            using (MemoryStream stream = new MemoryStream()) {
                // A null chain serializes nothing, leaving an empty payload after the separator.
                if (actionRecord != null)
                    formatter.Serialize(stream, actionRecord);
                // The value keeps the whole current CustomActionData and adds the payload as one
                // more '|' field. With three leading fields, the payload becomes the fourth field
                // that loadSettings reads.
                session.Property[tokens[(int)CADTokens.MethodName] + tokens[(int)CADTokens.AssemblyName] + "Deferred"]
                    = session.Property["CustomActionData"] + "|" + new UTF8Encoding().GetString(stream.ToArray());
            }

            // Store rollbackRecord
            using (MemoryStream stream = new MemoryStream()) {
                if (rollbackRecord != null)
                    formatter.Serialize(stream, rollbackRecord);
                session.Property[tokens[(int)CADTokens.MethodName] + tokens[(int)CADTokens.AssemblyName] + "Rollback"]
                    = session.Property["CustomActionData"] + "|" + new UTF8Encoding().GetString(stream.ToArray());
            }
        }

        private class CASerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Types from this same assembly resolve against it directly; any other type is
            /// resolved from its assembly-qualified name.
            /// </summary>
            public override Type BindToType(String assemblyName, String typeName) {
                if (assemblyName.Equals(Assembly.GetExecutingAssembly().FullName))
                    return Assembly.GetExecutingAssembly().GetType(typeName);
                else
                    return Type.GetType(String.Format(
                          "{0}, {1}", typeName, assemblyName));
            }
        }

        private static String[] tokenizeCAD(Session session) {
            // At most four fields: the payload keeps any '|' that the serialized records hold.
            return session.Property["CustomActionData"].Split(new char[] { '|' }, 4);
        }

        public static SettingsRecord loadSettings(Session session) {
            /*
             * function decodes the SettingsRecord structures
             * from the CustomActionData property.
             */
            String[] tokens = tokenizeCAD(session);
            // Returns null when there are fewer than four fields or the fourth is empty, which
            // ends the deferred loop at once.
            if (tokens.Length > (int)CADTokens.Parameters && tokens[(int)CADTokens.Parameters].Length > 0) {
                SoapFormatter formatter = new SoapFormatter();
                formatter.Binder = new CASerializationBinder();

                using (MemoryStream stream = new MemoryStream(new UTF8Encoding().GetBytes(tokens[(int)CADTokens.Parameters]))) {
                    return (SettingsRecord)formatter.Deserialize(stream);
                }
            }
            return null;
        }
    }
}
