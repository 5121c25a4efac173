/*
 * Unpacks a cab package by running the Windows expand.exe tool and waiting for it to finish.
 * Success is reported as a bool, and failures are logged instead of thrown.
 */
using System;
using System.Diagnostics;
using Evritra.Voice.Common;

namespace Evritra.Voice.Utilities.Addin
{
    public static class UnZipHelper
    {
        private static readonly string ClassName = "UnZipHelper";

        /// <summary>
        /// Unpacks every file of a cab package into destFolder with expand.exe; true on exit code 0.
        /// </summary>
        public static bool ExtractCabPackage(string cabFile, string destFolder)
        {
            // The destination must exist before expand writes into it.
            if (!DirectoryUtil.CreateFolderIfNotExisted(destFolder))
            {
                return false;
            }

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "expand.exe",
                    Arguments = "\"" + cabFile + "\" -F:* \"" + destFolder + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    // Blocks the calling thread until expand ends, with no timeout.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Logger.Instance.Warn(ClassName, nameof(ExtractCabPackage), "Failed, expand.exe exit code " + process.ExitCode + " for " + cabFile);
                    }
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, nameof(ExtractCabPackage), "Failed to extract " + cabFile + ". exception=" + e.Message);
                return false;
            }
        }
    }
}
