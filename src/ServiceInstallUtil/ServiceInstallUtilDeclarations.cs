/*
 * Holds the installutil executable name that the install and uninstall helpers run.
 */
namespace ServiceInstallUtil
{
    class ServiceInstallUtilDeclarations
    {
        public static string InstallutilName = "installutil.exe";
    }
}
