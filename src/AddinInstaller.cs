using System;
using System.IO;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;

namespace Evritra.Voice.Addin
{
    /// <summary>
    /// Addin installation helper
    /// </summary>
    internal class AddinInstaller
    {
        private static readonly string ClassName = "AddinInstaller";

        /// <summary>
        /// Unpacks every "*.cab" in sourceFolder into destRootFolder\name\version, where name is
        /// the text before the first underscore and version the rest without ".cab". Example:
        /// "Foo_1.2.0.cab" goes to destRootFolder\Foo\1.2.0.
        /// </summary>
        public static void InstallPreAddins(string sourceFolder, string destRootFolder)
        {
            // Check source folder is exist
            if (!Directory.Exists(sourceFolder))
            {
                Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Failed, as addin packages folder not exist");
                return;
            }

            // Get all package files
            string[] files = Directory.GetFiles(sourceFolder, "*.cab");

            // Check dest folder is exist
            if (!DirectoryUtil.CreateFolderIfNotExisted(destRootFolder))
            {
                Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Failed, as can't create destination folder");
                return;
            }

            // Loop all package files
            foreach (string file in files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);

                    Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Found package: " + fileInfo?.Name);

                    // File name may be null or empty
                    if (fileInfo == null || string.IsNullOrEmpty(fileInfo.Name))
                    {
                        continue;
                    }

                    // Get name and version of this addin
                    var underscoreIndex = fileInfo.Name.IndexOf("_");

                    // A file name with no underscore makes IndexOf return -1, Substring throws,
                    // and the catch below logs it; that cab is then never deleted and is retried
                    // on every run.
                    string name = fileInfo.Name.Substring(0, underscoreIndex);
                    // Replace removes every ".cab" in the rest of the name, not only the
                    // extension.
                    string version = fileInfo.Name.Substring(underscoreIndex + 1).Replace(".cab", "");

                    // Destination folder 
                    string destFolder = destRootFolder + "\\" + name + "\\" + version;

                    // Skip if destination folder exists
                    if (Directory.Exists(destFolder))
                    {
                        // An existing version folder counts as installed, so the cab is only
                        // deleted, not extracted again.
                        Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Skipping, " + name + "." + version + " already exists.");
                    }
                    else
                    {
                        // Temp folder to save files in package
                        string tempFolder = destFolder + "\\Tmp";

                        // Clear all existed files in temp folder
                        if (Directory.Exists(tempFolder))
                        {
                            // Clear folder
                            DirectoryUtil.TryDeleteDirectory(tempFolder);
                        }

                        // Unzip cab package to temp folder
                        if (!UnZipHelper.ExtractCabPackage(file, tempFolder))
                        {
                            // A failed extraction leaves the cab in place so a later run can retry
                            // it.
                            continue;
                        }

                        // Copy x64 files to destination folder
                        DirectoryUtil.CopyFolder(tempFolder + "\\" + "x64", destFolder);

                        // Clear temp folder
                        DirectoryUtil.TryDeleteDirectory(tempFolder);

                        // A package counts as installed only if its x64 folder held
                        // AddinManifest.xml; otherwise the version folder is removed.
                        string manifestFile = destRootFolder + "\\" + name + "\\" + version + "\\AddinManifest.xml";

                        // The previous version is removed before the root manifest is overwritten,
                        // because ClearupPreviousAddin reads the old version from that root
                        // manifest.
                        if (File.Exists(manifestFile))
                        {
                            // Cleanup previous addin: some files in old version are locked if it's still running
                            ClearupPreviousAddin(name);

                            // Copy manifest file to root folder
                            File.Copy(manifestFile, destRootFolder + "\\" + name + "\\AddinManifest.xml", overwrite: true);
                        }
                        else
                        {
                            // Clear destination folder
                            DirectoryUtil.TryDeleteDirectory(destFolder);
                        }
                    }

                    // Delete cab file
                    DirectoryUtil.TryDeleteFile(file);
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn(ClassName, nameof(InstallPreAddins), "Error while unzip file: " + file + ". exception=" + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the version folder named by the current root manifest of addinName; failures are
        /// only logged, and locked files may stay behind.
        /// </summary>
        private static void ClearupPreviousAddin(string addinName)
        {
            try
            {
                var addin = AddinManifest.LoadFromAddinManifest(AddinConfigUtil.AddinsFolder + "\\" + addinName + "\\AddinManifest.xml");

                if (addin != null)
                {
                    var addinFolder = AddinConfigUtil.AddinsFolder + "\\" + addinName + "\\" + addin.Version;
                    Logger.Instance.Info(ClassName, nameof(ClearupPreviousAddin), "Try remove previous addin: " + addinFolder);

                    // Clear old files
                    _ = DirectoryUtil.TryDeleteDirectory(addinFolder);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, nameof(ClearupPreviousAddin), "Exception=" + e.Message);
            }
        }
    }
}
