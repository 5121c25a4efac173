using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The add-in manager, the message server and the pipe name are one per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Voice.Addin.Tests
{
    internal static class TestSupport
    {
        private static readonly Lazy<string> TrustedClientExe = new Lazy<string>(() =>
        {
            string exe = CopyClient();
            string certificate = MakeCertificate("Trusted Test Addin");
            Sign(exe, certificate);
            Trust(certificate);
            return exe;
        });

        /// <summary>
        /// The test add-in, signed with a certificate trusted under the run's temporary HOME.
        /// </summary>
        public static string TrustedClient => TrustedClientExe.Value;

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "addinhost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An unsigned copy of the test add-in, in a folder of its own.
        /// </summary>
        public static string CopyClient()
        {
            string exe = Path.Combine(NewFolder(), "AddinClient.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AddinClient.exe"), exe);
            return exe;
        }

        /// <summary>
        /// Makes a self-signed certificate, its subject made unique, with Mono's makecert; returns the .cer path, with the
        /// .pvk key and .spc beside it.
        /// </summary>
        public static string MakeCertificate(string subject)
        {
            string cer = Path.Combine(NewFolder(), "test.cer");
            Run("makecert", "-n \"CN=" + subject + " " + Guid.NewGuid().ToString("N") + "\" -r -sv \"" + Path.ChangeExtension(cer, ".pvk") + "\" \"" + cer + "\"");
            Run("cert2spc", "\"" + cer + "\" \"" + Path.ChangeExtension(cer, ".spc") + "\"");
            return cer;
        }

        public static void Sign(string exe, string cer)
        {
            Run("signcode", "-spc \"" + Path.ChangeExtension(cer, ".spc") + "\" -v \"" + Path.ChangeExtension(cer, ".pvk") + "\" \"" + exe + "\"");
        }

        /// <summary>
        /// Trusts a certificate as a user would, in the current user's Root store.
        /// </summary>
        public static void Trust(string cer)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(cer));
            store.Close();
        }

        public static void Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, fileName + " " + arguments + ": " + output);
            }
        }
    }

    /// <summary>
    /// A test add-in process and the lines it prints.
    /// </summary>
    internal sealed class ClientProcess : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public ClientProcess(string exe, string addinName)
        {
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + addinName)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Ends its standard input, so it closes its pipe and exits.
        /// </summary>
        public void Close()
        {
            _process.StandardInput.Close();
        }

        public string NextLine()
        {
            Assert.True(_lines.TryTake(out string line, 20000), "the add-in printed nothing");
            return line;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
