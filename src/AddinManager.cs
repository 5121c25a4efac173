/*
 * Runs a singleton that finds installed add-ins and launches them with the current theme on their
 * command line. Initial records the theme, subscribes to the service-installed event and queues a
 * background pass. Each pass, whether from Initial or from that event, runs AddinInstaller and
 * then rescans the add-ins folder into AllAddins, which records one manifest per add-in name. Each
 * pass then sets IsInitialed and raises InitialedEvent. LaunchAddin and OnThemeChanged read
 * AllAddins under its own lock and hand one manifest to AddinLauncher.Launch, so lookups wait
 * while a scan is updating the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;

namespace Evritra.Voice.Addin
{
    /// <summary>
    /// Addin launch result
    /// </summary>
    public enum AddinLaunchRet
    {
        Succeed = 0,
        Failed_NotInUserProcess = 1,
        Failed_NoExeFound = 2,
        Failed_UntrustExe = 3,
        Failed_Service_NotInstall = 4,
        Failed_Service_Unavailable = 5,
    }

    /// <summary>
    /// Implemented by AddinManager, whose ThemeKey is the switch written before the theme value on
    /// every add-in command line it builds.
    /// </summary>
    public interface IAddinEvent
    {
        string ThemeKey { get; }
        void OnThemeChanged(string theme);
    }

    public class AddinManager: IAddinEvent
    {
        private static readonly string ClassName = "AddinManager";
        /// <summary>
        /// Guards creation of the singleton and also serializes OnThemeChanged, so two theme
        /// changes never interleave their updates and relaunches.
        /// </summary>
        private static readonly object _sLock = new object();
        /// <summary>
        /// Serializes install passes, so a service event arriving during the Initial pass waits
        /// instead of extracting the same packages at the same time.
        /// </summary>
        private static readonly object _sLockInstallPackage = new object();

        // Folder to save addin packages
        private static readonly string AddinPackagesFolder = AddinConfigUtil.AddinPackagesFolder;

        // Folder where addins are located
        private static readonly string AddinFolder = AddinConfigUtil.AddinsFolder;

        private static AddinManager _sInstance;

        /// <summary>
        /// Last theme from Initial or OnThemeChanged; a null theme still yields the key with a
        /// trailing space, as in "-theme ".
        /// </summary>
        private string _theme;

        /// <summary>
        /// Set true on the background task after every install pass, not when Initial returns;
        /// UnInitial sets it back to false without clearing AllAddins.
        /// </summary>
        public bool IsInitialed { get; private set; } = false;
        /// <summary>
        /// Invoked on the install task's thread with true at the end of each pass, so a handler can
        /// fire more than once.
        /// </summary>
        public Action<bool> InitialedEvent;

        // All loaded
        internal List<AddinManifest> AllAddins = new List<AddinManifest>();

        /// <summary>
        /// Private so the only instance comes from Instance.
        /// </summary>
        private AddinManager()
        {
        }

        /// <summary>
        /// Get the singleton instance
        /// </summary>
        public static AddinManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        // Second check inside the lock stops two threads that both saw null from
                        // each creating an instance.
                        if (_sInstance == null)
                        {
                            _sInstance = new AddinManager();
                        }
                    }
                }
                
                return _sInstance;
            }
        }

        /// <summary>
        /// Initial and start this service
        /// </summary>
        /// <param name="theme"></param>
        public bool Initial(string theme = null)
        {
            // Removing before adding keeps a repeated Initial call from subscribing twice, which
            // would run two install passes per event.
            AMMMessageRiser.AMMServiceInstalledEvent -= OnServiceInstalled;
            AMMMessageRiser.AMMServiceInstalledEvent += OnServiceInstalled;
            _theme = theme;
            // Install pre-added addins
            _ = Task.Run(() => InstallPreAddins(nameof(Initial)));
            return true;
        }

        public void InstallPreAddinsByService()
        {
            _ = Task.Run(() => InstallPreAddins("Service"));
        }

        /// <summary>
        /// Uninstall this service
        /// </summary>
        /// <returns></returns>
        public bool UnInitial()
        {
            AMMMessageRiser.AMMServiceInstalledEvent -= OnServiceInstalled;

            IsInitialed = false;

            return true;
        }

        /// <summary>
        /// Launch an addin
        /// </summary>
        /// <param name="addinName"></param>
        /// <param name="arguments"></param>
        public AddinLaunchRet LaunchAddin(string addinName, string arguments = null)
        {
            var addin = GetAddin(addinName);

            if (addin == null)
            {
                Logger.Instance.Info(ClassName, nameof(LaunchAddin), "Failed, can't find addin " + addinName + ".");
                return AddinLaunchRet.Failed_NoExeFound;
            }

            if(string.IsNullOrEmpty(arguments))
            {
                // Example: with no arguments and theme "dark" the command line is "-theme dark";
                // with arguments "open" it becomes "open -theme dark".
                arguments = ThemeKey + " " + _theme;
            }
            else
            {
                arguments = arguments + " " + ThemeKey + " " + _theme;
            }

            // Launch addin
            return AddinLauncher.Launch(addin, arguments);
        }

        public bool IsAddinInstalled(string addinName)
        {
            return GetAddin(addinName) != null;
        }

        private void OnServiceInstalled()
        {
            Logger.Instance.Info(ClassName, nameof(OnServiceInstalled), "Receive Event.");
            InstallPreAddinsByService();
        }

        private void InstallPreAddins(string trigger)
        {
            lock (_sLockInstallPackage)
            {
                Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Starting task 'InstallPreAddins' by " + trigger + ".");
                // The installer writes into the same folder that DetectInstalledAddins scans, so
                // newly extracted versions are found in the rescan that follows.
                AddinInstaller.InstallPreAddins(AddinPackagesFolder, AddinFolder);
                Logger.Instance.Info(ClassName, nameof(InstallPreAddins), "Finished task 'InstallPreAddins' by " + trigger + ".");
                // Adds to the existing list rather than rebuilding it, so entries from earlier
                // passes stay unless a higher version replaces them.
                DetectInstalledAddins();
                this.IsInitialed = true;
                this.InitialedEvent?.Invoke(this.IsInitialed);
            }
        }

        /// <summary>
        /// Get all installed addins
        /// </summary>
        private void DetectInstalledAddins()
        {
            // With no add-ins folder the list is left unchanged, yet the caller still marks the
            // manager as initialized.
            if (!Directory.Exists(AddinFolder))
                return;
            lock (AllAddins)
            {
                // Get all installed addins
                // Loop all addin manifest to find addin
                foreach (var addinDir in Directory.GetDirectories(AddinFolder))
                {
                    // Reads only the manifest at the root of each add-in folder, the copy the
                    // installer places beside its version folders.
                    var addinManifest = addinDir + "\\AddinManifest.xml";

                    // Load manifest
                    AddinManifest addin = AddinManifest.LoadFromAddinManifest(addinManifest);
                    // Skip if addin manifest is invalid
                    if (addin != null)
                    {
                        // Names match ignoring case, so "Dictation" and "dictation" count as one
                        // add-in.
                        var exist = AllAddins?.FirstOrDefault(i => string.Equals(i.Name, addin.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (exist != null)
                        {
                            // Compare versions; a version text that is not numeric counts as
                            // the lowest version.
                            Version curVersion = Version.TryParse(exist.Version, out Version cur) ? cur : new Version();
                            Version newVersion = Version.TryParse(addin.Version, out Version add) ? add : new Version();
                            // Example: existing "1.2" and new "1.10" compare as 1.2 < 1.10, so the
                            // new manifest replaces the old one; equal versions keep the existing
                            // entry.
                            if (newVersion > curVersion)
                            {
                                Logger.Instance.Info(ClassName, nameof(DetectInstalledAddins), "Remove exist Addin: '" + exist.Name + " " + exist.Version + "', then add new addin '" + addin.Version + "'.");
                                _ = AllAddins.Remove(exist);
                                AllAddins.Add(addin);
                            }
                            else
                            {
                                Logger.Instance.Info(ClassName, nameof(DetectInstalledAddins), "Skip, Addin: '" + addin.Name + "' there is a higher version.");
                            }
                        }
                        else
                        {
                            AllAddins.Add(addin);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Kills running processes of every listed add-in, building each exe path the same way
        /// AddinLauncher does; errors are logged and never thrown.
        /// </summary>
        private void TryKillAllAddinsProcesses()
        {
            try
            {
                lock (AllAddins)
                {
                    // Get all installed addins
                    foreach (var addin in AllAddins)
                    {
                        // Has executable
                        if (addin.Applications != null)
                        {
                            // Loop all
                            foreach (var app in addin.Applications)
                            {
                                if (!string.IsNullOrEmpty(app.Name))
                                {
                                    // Executable path
                                    var appExe = AddinConfigUtil.AddinsFolder + "\\" + addin.Name + "\\" + addin.Version + "\\" + app.Name + ".exe";

                                    if (!app.IsElevated)
                                    {
                                        // Process by name
                                        var processes = Process.GetProcessesByName(app.Name);

                                        // Try to kill all addin processes
                                        foreach (var process in processes)
                                        {
                                            // Only processes whose main module path matches this
                                            // add-in's exe are killed, so unrelated processes
                                            // sharing the name are left alone; elevated apps are
                                            // skipped. One that can't be read is skipped too.
                                            try
                                            {
                                                if (process.MainModule != null && string.Equals(appExe, process.MainModule.FileName, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    // Try to kill
                                                    process.Kill();
                                                    // Waits without a timeout while holding the
                                                    // AllAddins lock, so GetAddin and OnThemeChanged
                                                    // block until the process has exited.
                                                    process.WaitForExit();
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.Error(ClassName, nameof(TryKillAllAddinsProcesses), "Exception=" + e.Message);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error(ClassName, nameof(TryKillAllAddinsProcesses), "Exception=" + e.Message);
            }
        }

        /// <summary>
        /// Get an addin
        /// </summary>
        /// <param name="addinName"></param>
        /// <returns></returns>
        private AddinManifest GetAddin(string addinName)
        {
            // A null or empty name finds nothing, so LaunchAddin returns Failed_NoExeFound and
            // IsAddinInstalled returns false.
            if (string.IsNullOrEmpty(addinName))
            {
                Logger.Instance.Info(ClassName, nameof(GetAddin), "Failed, addin name is null or empty.");
                return null;
            }

            // Get first addin; the lock keeps the install task from changing the list meanwhile
            lock (AllAddins)
            {
                // Returns the first name match ignoring case; DetectInstalledAddins keeps at most
                // one entry per name.
                return AllAddins?.FirstOrDefault(i => string.Equals(i.Name, addinName, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public string ThemeKey => "-theme";

        /// <summary>
        /// Subscription keys match the theme key ignoring case, so "-Theme" also counts.
        /// </summary>
        private bool IsThemeSubscription(EventSubscription e) => string.Equals(e.Key, this.ThemeKey, StringComparison.OrdinalIgnoreCase);

        public void OnThemeChanged(string theme)
        {
            // Locks are always taken as _sLock then AllAddins here; taking them in the other order
            // elsewhere could deadlock.
            lock (_sLock)
            {
                _theme = theme;

                lock (this.AllAddins)
                {
                    foreach (var addin in this.AllAddins)
                    {
                        if(addin?.EventSubscriptions?.FirstOrDefault(IsThemeSubscription) != null)
                        {
                            // Passing false means an add-in that is not running is not started;
                            // Launch returns Succeed for it, and the result is ignored either way.
                            AddinLauncher.Launch(addin, this.ThemeKey + " " + _theme, false);
                        }
                    }
                }
            }
        }
    }
}
