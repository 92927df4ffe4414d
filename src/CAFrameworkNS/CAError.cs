/*
 * Defines an installer error whose text is looked up at run time from a message table in the
 * installer database. The lookup key comes from the concrete exception type: the last namespace
 * segment becomes the Action column and the leading part of the class name becomes the Key column.
 * Message reads the shared session from SessionHolder, so an action must have been constructed
 * first. When the table cannot be read, the message falls back to the key followed by each
 * parameter in brackets.
 */
namespace CAFrameworkNS
{
    using System;
    using System.Text.RegularExpressions;
    using System.Text;
    using Fenriren.MSI;

    public class CAError : Exception
    {
        /// <summary>
        /// Format arguments substituted into the table text; null means the text is used as stored.
        /// </summary>
        private string[] parameters;

        public CAError() : this(null) { }

        public CAError(string[] parameters) {
            System.Diagnostics.Trace.WriteLine(this.GetType().FullName + " created");
            this.parameters = parameters;
        }

        public static String getNamespaceID(Type t) {
            System.Diagnostics.Trace.WriteLine("CAError getNamespaceID");
            // Takes the last dot-separated segment, so a type in A.B.Errors yields Errors and a
            // type in CAFrameworkNS yields CAFrameworkNS.
            String[] tokens = t.Namespace.Split('.');
            return tokens[tokens.Length - 1];
        }

        public String NamespaceID {
            get {
                System.Diagnostics.Trace.WriteLine("CAError NamespaceID");
                return getNamespaceID(this.GetType());
            }
        }

        private static String[] getKeyType(Type t) {
            System.Diagnostics.Trace.WriteLine("CAError getKeyType");
            String[] retval = new String[2];
            // The first group is greedy, so the second captures only the last capitalised word:
            // FileNotFoundError splits into FileNotFound and Error. A name containing digits or
            // underscores does not match, and both parts are then empty strings.
            Regex regex = new Regex(@"^([A-Za-z]+)([A-Z][a-z]*)$", RegexOptions.Singleline);

            GroupCollection groups = regex.Match(t.Name).Groups;
            retval[0] = groups[1].Value;
            retval[1] = groups[2].Value;
            System.Diagnostics.Trace.WriteLine(String.Format("CAError getKeyType retval = {0}", retval));
            return retval;
        }

        public static String getKey(Type t) {
            System.Diagnostics.Trace.WriteLine("CAError getKey");
            return getKeyType(t)[0];
        }

        public static String getType(Type t) {
            System.Diagnostics.Trace.WriteLine("CAError getType");
            return getKeyType(t)[1];
        }

        public String Key {
            get {
                System.Diagnostics.Trace.WriteLine("CAError Key");
                return getKey(this.GetType());
            }
        }

        public String Type {
            get {
                System.Diagnostics.Trace.WriteLine("CAError Type");
                return getType(this.GetType());
            }
        }

        private String formatMessage() {
            System.Diagnostics.Trace.WriteLine("CAError formatMessage");
            Session session = SessionHolder.Session;
            String msg = null;

            try {
                session.Log("... accessing message text database for {" + this.NamespaceID + ", " + this.Key + "}");
                using (Database db = session.ActiveDatabase) {
                    if (db != null) {
                        // Only rows whose Type is Error are considered, matched on NamespaceID and
                        // Key.
                        using (View view = db.OpenView("SELECT `Message` FROM `DotNetCAText` WHERE `Action` = ? AND `Key` = ? AND `Type` = 'Error'")) {
                            using (Record arguments = new Record(2)) {
                                arguments.SetString(1, this.NamespaceID);
                                arguments.SetString(2, this.Key);
                                view.Execute(arguments);
                            }

                            // When no row matches, Fetch yields null and reading from it throws.
                            // The catch below turns that into the fallback text.
                            using (Record result = view.Fetch()) {
                                if (parameters != null)
                                    msg = String.Format(result.GetString(1), parameters);
                                else
                                    msg = result.GetString(1);
                            }
                        }
                    }
                    else {
                        // No active database means no lookup, so msg stays null and the fallback
                        // text is used.
                        session.Log("  could not retrieve error message: but this is the normal behaviour if the installation is currently running in Deferred Mode (MsiGetActiveDatabase return 0)");
                    }
                }
            } catch (Exception ex) {
                session.Log("  could not retrieve error message: " + ex.ToString());
                msg = null;
            }
            
            // Reached when the database was unavailable or the lookup failed. For Key FileNotFound
            // with parameters a and b, the text becomes FileNotFound [a] [b].
            if (msg == null) {
                StringBuilder builder = new StringBuilder();
                try {
                    builder.Append(Key);
                } catch {
                    builder.Append("<Unknown:" + GetType().FullName + ">");
                }
                if (parameters != null) {
                    foreach (String s in parameters) {
                        builder.Append(" [" + s + "]");
                    }
                }
                msg = builder.ToString();
            }

            return msg;
        }

        /// <summary>
        /// Recomputed on every read, so each access queries the database again.
        /// </summary>
        public override String Message {
            get {
                System.Diagnostics.Trace.WriteLine("CAError Message");
                return this.formatMessage();
            }
        }
    }
}
