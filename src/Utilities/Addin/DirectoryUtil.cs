/*
 * Small file-system wrappers for the add-in install steps: create, delete and copy. The create and
 * Try methods log errors and return false instead of throwing, while CopyFolder lets its errors
 * reach the caller.
 */
using System;
using System.IO;
using Evritra.Voice.Common;

namespace Evritra.Voice.Utilities.Addin
{
    public static class DirectoryUtil
    {
        private static readonly string ClassName = "DirectoryUtil";

        public static bool CreateFolderIfNotExisted(string folder)
        {
            try
            {
                // CreateDirectory also makes missing parent folders and does nothing when the
                // folder already exists, so a repeated call still returns true.
                Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, nameof(CreateFolderIfNotExisted), "Failed to create " + folder + ". exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a folder with all it holds; true when it is gone.
        /// </summary>
        public static bool TryDeleteDirectory(string folder)
        {
            try
            {
                // A folder that is already missing counts as deleted and returns true.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(ClassName, nameof(TryDeleteDirectory), "Failed to delete " + folder + ". exception=" + e.Message);
                return false;
            }
        }

        public static bool TryDeleteFile(string file)
        {
            try
            {
                // File.Delete raises no error for a missing file, so that case returns true as
                // well.
                File.Delete(file);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(ClassName, nameof(TryDeleteFile), "Failed to delete " + file + ". exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies a folder with its sub folders, overwriting files; a missing source copies nothing.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            if (!Directory.Exists(sourceFolder))
            {
                Logger.Instance.Info(ClassName, nameof(CopyFolder), "Skip, " + sourceFolder + " not exist");
                return;
            }

            // Each level creates its destination first. Files are copied before sub folders, and
            // each sub folder recurses, so source\x64\a.exe lands in dest\x64\a.exe.
            Directory.CreateDirectory(destFolder);
            foreach (string file in Directory.GetFiles(sourceFolder))
            {
                // An existing file of the same name is overwritten; copy errors are not caught
                // here.
                File.Copy(file, Path.Combine(destFolder, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.GetDirectories(sourceFolder))
            {
                CopyFolder(folder, Path.Combine(destFolder, Path.GetFileName(folder)));
            }
        }
    }
}
