/*
 * xUnit tests that build real cab packages with gcab under a private ProgramData folder, run
 * install passes of the shared AddinManager singleton, and check the folders, manifests and
 * lookups that result; a separate test checks signature validation. The tests in AddinManagerTests
 * share one fixture and one manager, so packages and add-ins from one test stay visible to the
 * next. Each test waits for InitialedEvent to know that a pass has ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Voice.Utilities.Addin;
using Xunit;

namespace Evritra.Voice.Addin.Tests
{
    /// <summary>
    /// Sets ProgramData to a folder of its own before the add-in manager first reads it.
    /// </summary>
    public class ProgramDataFixture
    {
        public ProgramDataFixture()
        {
            // AddinConfigUtil expands %ProgramData% on every access, so the new value steers every
            // path the manager reads after this point; xUnit builds a class fixture once for all
            // tests of its class.
            Environment.SetEnvironmentVariable("ProgramData", TestSupport.NewFolder());
        }
    }

    public class AddinManagerTests : IClassFixture<ProgramDataFixture>
    {
        /// <summary>
        /// Mirrors AddinConfigUtil.AddinPackagesFolder under the redirected ProgramData.
        /// </summary>
        private static string Packages => Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Voice", "AddinPackages");

        private static string Addins => Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Voice", "Addins");

        private static string Manifest(string name, string version, string subscription = "")
        {
            // For Foo and 1.2.0 this yields a manifest naming the application FooApp, which
            // matches the FooApp.exe that MakePackage puts in the cab.
            return "<AddinManifest><Name>" + name + "</Name><Version>" + version + "</Version><SupportPipe>true</SupportPipe>"
                + "<Applications><Application Name=\"" + name + "App\" IsElevated=\"false\" /></Applications>"
                + "<EventSubscriptions>" + subscription + "</EventSubscriptions></AddinManifest>";
        }

        /// <summary>
        /// Makes packages\fileName with gcab, holding x64\AddinManifest.xml when a manifest is
        /// given, and x64\NameApp.exe.
        /// </summary>
        private static void MakePackage(string fileName, string name, string manifest)
        {
            string folder = TestSupport.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "x64"));
            File.WriteAllText(Path.Combine(folder, "x64", name + "App.exe"), "app");
            string files = "x64/" + name + "App.exe";
            if (manifest != null)
            {
                File.WriteAllText(Path.Combine(folder, "x64", "AddinManifest.xml"), manifest);
                files += " x64/AddinManifest.xml";
            }
            Directory.CreateDirectory(Packages);
            // gcab runs in the temporary folder, so the relative x64/ paths are stored in the cab
            // together with their folder.
            var gcab = Process.Start(new ProcessStartInfo("gcab", "-c \"" + Path.Combine(Packages, fileName) + "\" " + files) { UseShellExecute = false, WorkingDirectory = folder });
            gcab.WaitForExit();
            Assert.Equal(0, gcab.ExitCode);
        }

        /// <summary>
        /// Starts an install pass and waits for InitialedEvent.
        /// </summary>
        private static void RunPass(Action trigger)
        {
            using (var done = new ManualResetEventSlim())
            {
                // Subscribing before the trigger catches a pass that ends inside the trigger call
                // itself. Removing the handler in finally keeps a later pass from setting this
                // disposed event.
                Action<bool> handler = initialed => done.Set();
                AddinManager.Instance.InitialedEvent += handler;
                try
                {
                    trigger();
                    Assert.True(done.Wait(30000), "no install pass ended");
                }
                finally
                {
                    AddinManager.Instance.InitialedEvent -= handler;
                }
            }
        }

        [Fact]
        public void InstallsPackages_FindsThem_AndLaunchStopsAtTheWindowsChecks()
        {
            MakePackage("Foo_1.2.0.cab", "Foo", Manifest("Foo", "1.2.0"));
            MakePackage("Empty_1.0.cab", "Empty", null);
            // A file name without the Name_Version underscore; the test expects it to stay in the
            // packages folder.
            File.WriteAllText(Path.Combine(Packages, "NoUnderscore.cab"), "x");

            RunPass(AddinManager.Instance.InstallPreAddinsByService);

            Assert.True(File.Exists(Path.Combine(Addins, "Foo", "1.2.0", "FooApp.exe")));
            Assert.Equal("1.2.0", AddinManifest.LoadFromAddinManifest(Path.Combine(Addins, "Foo", "AddinManifest.xml")).Version);
            // A package without AddinManifest.xml is expected to leave no version folder behind.
            Assert.False(Directory.Exists(Path.Combine(Addins, "Empty", "1.0")));
            Assert.Equal(new[] { "NoUnderscore.cab" }, Directory.GetFiles(Packages).Select(Path.GetFileName));

            // Lowercase "foo" still finds Foo, so lookups are expected to ignore case.
            Assert.True(AddinManager.Instance.IsAddinInstalled("foo"));
            Assert.False(AddinManager.Instance.IsAddinInstalled("Empty"));
            Assert.Equal(AddinLaunchRet.Failed_NoExeFound, AddinManager.Instance.LaunchAddin("Nobody"));
            // Mono counts root as administrator; a plain user's path fails Windows' absolute-path rule
            var expected = WindowsAccountHelper.IsAdministrator() ? AddinLaunchRet.Failed_NotInUserProcess : AddinLaunchRet.Failed_NoExeFound;
            Assert.Equal(expected, AddinManager.Instance.LaunchAddin("Foo", "-x"));
            // Removing the leftover file keeps it out of the later passes that share this
            // ProgramData.
            File.Delete(Path.Combine(Packages, "NoUnderscore.cab"));
        }

        [Fact]
        public void NewVersion_ReplacesTheOld_WhenTheServiceReportsItsInstall()
        {
            MakePackage("Bar_1.0.cab", "Bar", Manifest("Bar", "1.0"));
            // Initial starts the first pass; the second pass is set off through AMMMessageRiser
            // alone, with no manager call.
            RunPass(() => AddinManager.Instance.Initial("Light"));
            MakePackage("Bar_2.0.cab", "Bar", Manifest("Bar", "2.0"));
            RunPass(AMMMessageRiser.RaiseAMMServiceInstalledEvent);

            Assert.False(Directory.Exists(Path.Combine(Addins, "Bar", "1.0")));
            Assert.True(File.Exists(Path.Combine(Addins, "Bar", "2.0", "BarApp.exe")));
            Assert.Equal("2.0", AddinManager.Instance.AllAddins.Single(a => a.Name == "Bar").Version);
        }

        [Fact]
        public void HighestVersionKept_NamesIgnoreCase_UnreadableManifestSkipped()
        {
            foreach (var addin in new[] { new[] { "HighNine", "High", "9.0" }, new[] { "HighTen", "high", "10.0" }, new[] { "Broken", "", "" } })
            {
                Directory.CreateDirectory(Path.Combine(Addins, addin[0]));
                // "Broken" gets an unclosed root element, which LoadFromAddinManifest turns into
                // null.
                File.WriteAllText(Path.Combine(Addins, addin[0], "AddinManifest.xml"), addin[1] == "" ? "<AddinManifest>" : Manifest(addin[1], addin[2]));
            }

            RunPass(AddinManager.Instance.InstallPreAddinsByService);

            // As text, "10.0" sorts before "9.0", so keeping 10.0 shows that versions are compared
            // as numbers; the names High and high also count as one add-in.
            Assert.Equal("10.0", AddinManager.Instance.AllAddins.Single(a => string.Equals(a.Name, "high", StringComparison.OrdinalIgnoreCase)).Version);
            Assert.False(AddinManager.Instance.IsAddinInstalled("Broken"));
        }

        [Fact]
        public void ThemeChange_ReachesOnlyAddinsSubscribedToTheThemeKey()
        {
            MakePackage("Themed_1.0.cab", "Themed", Manifest("Themed", "1.0", "<EventSubscription Key=\"-theme\" />"));
            MakePackage("Plain_1.0.cab", "Plain", Manifest("Plain", "1.0", "<EventSubscription Key=\"-other\" />"));
            RunPass(AddinManager.Instance.InstallPreAddinsByService);

            var log = new StringWriter();
            var standardError = Console.Error;
            // Logger writes through Console.Error at each call, so redirecting it captures the
            // lines the manager logs. The finally block restores it even when OnThemeChanged
            // throws.
            Console.SetError(log);
            try
            {
                AddinManager.Instance.OnThemeChanged("Dark");
            }
            finally
            {
                Console.SetError(standardError);
            }

            // Only the subscribed add-in is handed to the launcher, which stops at the Windows checks
            Assert.Single(log.ToString().Split('\n'), line => line.Contains("AddinLauncher.Launch"));
        }
    }

    public class CertificateValidatorTests
    {
        [Fact]
        public void RefusesUnsignedAndUntrusted_AcceptsOnceTheCertificateIsTrusted()
        {
            string exe = TestSupport.CopyClient();
            // The copied client carries no signature, so CreateFromSignedFile fails and the result
            // is false.
            Assert.False(CertificateValidator.Instance.CertificateValidate(exe));

            string certificate = TestSupport.MakeCertificate("Untrusted Test Addin");
            TestSupport.Sign(exe, certificate);
            // A signature from a certificate that chains to no trusted root is refused.
            Assert.False(CertificateValidator.Instance.CertificateValidate(exe));

            TestSupport.Trust(certificate);
            // Once the same certificate is trusted, the chain builds and the same file passes.
            Assert.True(CertificateValidator.Instance.CertificateValidate(exe));
        }
    }
}
