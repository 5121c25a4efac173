using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;

namespace Evritra.Voice.Addin
{
    /// <summary>
    /// Addin launcher
    /// </summary>
    internal class AddinLauncher
    {
        private static readonly string ClassName = "AddinLauncher";

        /// <summary>
        /// Launch a new addin instance
        /// </summary>
        /// <param name="addinManifest">The addin manifest</param>
        /// <param name="argument">Arguments passed when start the addin</param>
        /// <param name="createNewIfNotRunning"></param>
        /// <returns>True if launch successfully</returns>
        public static AddinLaunchRet Launch(AddinManifest addinManifest, string argument = null, bool createNewIfNotRunning = true)
        {
            // Current process must not in admin context
            if (WindowsAccountHelper.IsAdministrator() || WindowsAccountHelper.IsSystem())
            {
                Logger.Instance.Info(ClassName, nameof(Launch), "Failed, the function is designed to work in user process.");
                return AddinLaunchRet.Failed_NotInUserProcess;
            }

            if (addinManifest == null || addinManifest.Applications == null || addinManifest.Applications.Length == 0)
            {
                Logger.Instance.Info(ClassName, nameof(Launch), "Failed, no executable addin found.");
                return AddinLaunchRet.Failed_NoExeFound;
            }

            // Get first executable addin
            var addin = addinManifest.Applications.ElementAt(0);
            // Only the first application in the manifest is launched; the path is built from the
            // add-ins folder, manifest name, version and application name.
            string appExe = AddinConfigUtil.AddinsFolder + "\\" + addinManifest.Name + "\\" + addinManifest.Version + "\\" + addin.Name + ".exe";
            
            // Discard if the addin exe is not absolute path
            if (PathIsRelative(appExe))
            {
                Logger.Instance.Info(ClassName, nameof(Launch), "Skip, the function does not accept relative path");
                return AddinLaunchRet.Failed_NoExeFound;
            }

            // The certificate check runs on the exact path that is started below, so no unchecked
            // file is launched from here.
            if (!CertificateValidator.Instance.CertificateValidate(appExe))
            {
                Logger.Instance.Info(ClassName, nameof(Launch), "Skip, the addin is not trusted, do nothing.");
                return AddinLaunchRet.Failed_UntrustExe;
            }

            // Both branches start the process the same way with UseShellExecute, so the IsElevated
            // flag only picks the method.
            if (!addin.IsElevated)
            {
                return LaunchUserProcess(appExe, argument, createNewIfNotRunning);
            }
            else
            {
                return LaunchAdminProcess(appExe, argument, addinManifest, createNewIfNotRunning);
            }
        }

        /// <summary>
        /// Treats a path as relative when GetFullPath changes it after slashes are turned into
        /// backslashes and repeated backslashes collapsed. Example: "C:/a//b.exe" normalizes to
        /// "C:\a\b.exe", which matches, so it is absolute. A path containing "..", or a UNC path
        /// whose leading double backslash is collapsed, also counts as relative.
        /// </summary>
        public static bool PathIsRelative(string lpszPath)
        {
            string formattedPath = Regex.Replace(lpszPath.Replace('/', '\\'), @"\\+", @"\");
            return !Path.GetFullPath(lpszPath).Equals(formattedPath, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A running instance does not prevent a new Process.Start; createNewIfNotRunning false
        /// only skips the start when no instance is running, so a running add-in receives the
        /// arguments again.
        /// </summary>
        private static AddinLaunchRet LaunchUserProcess(string appExe, string argument, bool createNewIfNotRunning = true)
        {
            // Launch it if it's not running
            if (!IsRunning(appExe))
            {
                if (!createNewIfNotRunning)
                {
                    return AddinLaunchRet.Succeed;
                }
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = appExe,
                Arguments = argument,
            };

            _ = Process.Start(startInfo);
            return AddinLaunchRet.Succeed;
        }

        private static AddinLaunchRet LaunchAdminProcess(string appExe, string argument,AddinManifest manifest, bool createNewIfNotRunning = true)
        {
            // Launch it if it's not running
            if (!IsRunning(appExe))
            {
                if (!createNewIfNotRunning)
                {
                    return AddinLaunchRet.Succeed;
                }
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = appExe,
                Arguments = argument
            };

            _ = Process.Start(startInfo);

            return AddinLaunchRet.Succeed;
        }

        /// <summary>
        /// Check if a process is already running
        /// </summary>
        /// <param name="appExe">Path to the exe file</param>
        /// <returns></returns>
        public static bool IsRunning(string appExe)
        {
            // Current process must not in admin context
            if (WindowsAccountHelper.IsAdministrator() || WindowsAccountHelper.IsSystem())
            {
                // Returns false in an admin or SYSTEM process, so callers cannot tell that case
                // from "not running".
                Logger.Instance.Info(ClassName, nameof(IsRunning), "Failed, the function is designed to work in user process.");
                return false;
            }

            if (!File.Exists(appExe))
            {
                Logger.Instance.Info(ClassName, nameof(IsRunning), "Failed, appExe not exists or processName is null.");
                return false;
            }

            var processName = Path.GetFileNameWithoutExtension(appExe);

            // Check process name
            if (string.IsNullOrEmpty(processName))
            {
                Logger.Instance.Info(ClassName, nameof(IsRunning), "Failed, processName is null.");
                return false;
            }

            // Process by name; paths match in any case, and a process whose main module can't be
            // read (another user's or session's) is not this instance
            var processes = Process.GetProcessesByName(processName);
            var processInstance = processes.FirstOrDefault(p =>
            {
                try
                {
                    return string.Equals(p.MainModule.FileName, appExe, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            });
            foreach (var process in processes)
            {
                process.Dispose();
            }

            // Yes if found an instance
            return processInstance != null;
        }
    }
}
