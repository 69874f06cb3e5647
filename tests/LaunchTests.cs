using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.Win32;
using Xunit;

namespace BoxeeLauncher.Tests
{
    /// <summary>
    /// The registry and the log are shared, so these tests sit in one class and never run in
    /// parallel.
    /// </summary>
    public class LaunchTests
    {
        private const string EntryPointKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Extensibility\\Entry Points\\{835F9D34-8B2B-41E7-90A0-0878AD03C946}";

        [Fact]
        public void StartRunsBoxeeUntilTheWatchClosesItAndStopsPlayback()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "ehshell.exe");
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process host = Process.Start(startInfo))
            {
                // After 60 seconds the host is killed before any assertion throws, so a hung run
                // is not left behind.
                bool exited = host.WaitForExit(60000);
                if (!exited)
                {
                    host.Kill();
                }

                Assert.True(exited);
                Assert.Equal(0, host.ExitCode);
                // The host prints transport.PlayRate after Uninitialize, so this passes only if
                // the rate ends at 0.
                Assert.Contains("PlayRate 0", host.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void BackdropAnswersWhileBoxeeRuns()
        {
            RegisterPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoxeeLauncher.png"));
            RegisterBoxee(AppDomain.CurrentDomain.BaseDirectory);

            bool answered = false;
            // The probe polls every 50 ms until a form opens, then posts an empty delegate to it;
            // the handle is set only once that form's thread dispatches messages. Killing BOXEE
            // afterwards lets Launch return.
            Thread probe = new Thread(delegate ()
            {
                while (System.Windows.Forms.Application.OpenForms.Count == 0)
                {
                    Thread.Sleep(50);
                }

                IAsyncResult result = System.Windows.Forms.Application.OpenForms[0].BeginInvoke(new MethodInvoker(delegate { }));
                answered = result.AsyncWaitHandle.WaitOne(5000);
                foreach (Process boxee in Process.GetProcessesByName("BOXEE"))
                {
                    boxee.Kill();
                }
            });
            // A background thread can't keep the test process alive if no form ever opens.
            probe.IsBackground = true;
            probe.Start();

            // Launch runs on the test thread, and the probe is joined only after it returns.
            new MyAddIn().Launch(new AddInHost { MediaCenterEnvironment = new MediaCenterEnvironment() });
            probe.Join();
            Assert.True(answered);
        }

        [Fact]
        public void EachFailureIsLoggedAndRethrown()
        {
            // The four cases share this folder and the registry, and each arrange builds on what
            // the previous one left, so their order matters.
            string pluginFolder = Path.Combine(Path.GetTempPath(), "BoxeeLauncherTests");
            Directory.CreateDirectory(pluginFolder);
            string configPath = Path.Combine(pluginFolder, "BoxeeLauncher.dll.config");
            string goodConfig = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoxeeLauncher.dll.config"));

            AssertLoggedAndRethrown("Could not find BoxeeLauncher.dll.config.", delegate
            {
                RegisterPlugin(Path.Combine(pluginFolder, "BoxeeLauncher.png"));
                File.Delete(configPath);
            });
            AssertLoggedAndRethrown("Boolean", delegate
            {
                File.WriteAllText(configPath, goodConfig.Replace("\"True\"", "\"Yes\""));
            });
            AssertLoggedAndRethrown("Could not find ImageUrl key for plugin registration.", delegate
            {
                // Null removes ImageUrl but keeps the key itself.
                RegisterPlugin(null);
            });
            AssertLoggedAndRethrown("BOXEE.exe could not be found.", delegate
            {
                RegisterPlugin(Path.Combine(pluginFolder, "BoxeeLauncher.png"));
                File.WriteAllText(configPath, goodConfig);
                RegisterBoxee(pluginFolder);
            });
        }

        private static void RegisterPlugin(string imageUrl)
        {
            using (RegistryKey entryPointKey = Registry.LocalMachine.CreateSubKey(EntryPointKey))
            {
                // With false, a missing value is not an error.
                entryPointKey.DeleteValue("ImageUrl", false);
                if (imageUrl != null)
                {
                    entryPointKey.SetValue("ImageUrl", imageUrl);
                }
            }
        }

        private static void RegisterBoxee(string folder)
        {
            using (RegistryKey boxeeKey = Registry.CurrentUser.CreateSubKey("Software\\BOXEE"))
            {
                // An empty name sets the key's default value.
                boxeeKey.SetValue(string.Empty, folder);
            }
        }

        private static void AssertLoggedAndRethrown(string expectedMessage, Action arrange)
        {
            arrange();
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoxeeLauncher", "logfile.txt");
            // Only text past this length is searched below, so older runs can't satisfy the check;
            // it is 0 if the log doesn't exist yet.
            long logLength = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

            Exception exception = Assert.ThrowsAny<Exception>(() => new MyAddIn().Launch(new AddInHost()));

            Assert.Contains(expectedMessage, exception.Message);
            // If the launch never created the log, opening it throws and the test fails.
            using (StreamReader reader = new StreamReader(logPath))
            {
                reader.BaseStream.Seek(logLength, SeekOrigin.Begin);
                Assert.Contains(exception.Message, reader.ReadToEnd());
            }
        }
    }
}
