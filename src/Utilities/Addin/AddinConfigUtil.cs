using System;

namespace Evritra.Voice.Utilities.Addin
{
    /// <summary>
    /// Folders and pipe name shared by the add-in host and its add-ins.
    /// </summary>
    public static class AddinConfigUtil
    {
        /// <summary>
        /// Folder of the installed add-ins, one folder a name holding one folder a version.
        /// </summary>
        public static string AddinsFolder => Environment.ExpandEnvironmentVariables(@"%ProgramData%\Voice\Addins");

        /// <summary>
        /// Folder where "Name_Version.cab" packages wait to be installed.
        /// </summary>
        public static string AddinPackagesFolder => Environment.ExpandEnvironmentVariables(@"%ProgramData%\Voice\AddinPackages");

        /// <summary>
        /// Name of the pipe the message server listens on.
        /// </summary>
        public static string AddinsServerEndpoint => "Voice.AddinsServer";
    }
}
