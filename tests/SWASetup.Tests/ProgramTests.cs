/*
 * Drives SWASetup end to end: each test builds a private home tree, optionally starts the download
 * script on a free port, then runs the program through Run with chosen arguments, environment and
 * stdin and checks exit codes, output and files. xUnit creates a new ProgramTests instance for
 * every test, so each one gets its own temp root, which Dispose deletes after stopping any server.
 * Install is the common setup step for the update, repair and remove tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SWASetup.Tests
{
    // Each test runs the built SWASetup as a child process, with its own HOME and TMPDIR,
    // against stubs/download-server.sh on a free loopback port.
    public class ProgramTests : IDisposable
    {
        private static readonly string repoRoot = FindRepoRoot();
        /// <summary>
        /// Unique per test instance, so parallel or repeated tests never share files.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("swasetup-test-").FullName;
        private Process server;
        private int port;

        private string Home => Path.Combine(root, "home");
        private string InstallPath => Path.Combine(Home, "Documents", "SWAV2");
        private string ExePath => Path.Combine(InstallPath, "SWA V2.exe");
        private string ShortcutPath => Path.Combine(Home, "Desktop", "SWA V2.lnk");
        private string ServedExe => Path.Combine(repoRoot, "stubs", "SWAV2", "SWA V2.exe");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
        }

        /// <summary>
        /// The server is stopped and awaited before the root is deleted, since the server was given
        /// that root as its TMPDIR.
        /// </summary>
        public void Dispose()
        {
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Walks up from the test binary folder to the first ancestor that holds a stubs folder.
        /// </summary>
        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// The flag is passed unchanged to the script as its second argument.
        /// </summary>
        private void StartServer(string flag)
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
            // the script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var info = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(repoRoot, "stubs", "download-server.sh"));
            info.ArgumentList.Add(port.ToString());
            info.ArgumentList.Add(flag);
            info.Environment["TMPDIR"] = root;
            server = Process.Start(info);

            // Polls up to 100 times at 100 ms, about 10 s, until a connection succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("The download server stand-in did not start.");
        }

        /// <summary>
        /// Returns the exit code and the whole standard output; hash, when given, sets the expected
        /// archive checksum.
        /// </summary>
        private (int ExitCode, string Output) Run(string arg, string input = "", string hash = null)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SWASetup.dll"));
            // An empty arg adds no argument at all, which the menu tests rely on.
            if (arg != "") info.ArgumentList.Add(arg);
            info.Environment["HOME"] = Home;
            info.Environment["TMPDIR"] = Path.Combine(root, "tmp");
            // Both URLs point at the local server; before StartServer, port is still 0.
            info.Environment["SWAV2_DOWNLOAD_URL"] = $"http://127.0.0.1:{port}/api/download/SWAV2.zip";
            info.Environment["SWAV2_AUTOUPDATE_URL"] = $"http://127.0.0.1:{port}/raw/autoupdate";
            if (hash != null) info.Environment["SWAV2_ZIP_SHA256"] = hash;

            using (var process = Process.Start(info))
            {
                // Reading stdout starts before input is written, so a full output pipe cannot
                // stall the child while the test waits.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing stdin gives the program end of input once the scripted answers run out.
                process.StandardInput.Close();
                if (!process.WaitForExit(30000))
                {
                    // Kill(true) also ends any child processes the program started.
                    process.Kill(true);
                    throw new TimeoutException($"SWASetup {arg} did not end within 30 s.");
                }
                return (process.ExitCode, output.Result);
            }
        }

        // A copy of sleep named "SWA V2" stands for the running app.
        private Process StartRunningApp()
        {
            string runningCopy = Path.Combine(root, "SWA V2");
            // File.Copy throws if the target exists, so each test may call this once.
            File.Copy("/bin/sleep", runningCopy);
            return Process.Start(runningCopy, "60");
        }

        private void Install()
        {
            // Starts the server with flag "0", the setting the menu-driven tests also use.
            StartServer("0");
            Assert.Equal(0, Run("-install").ExitCode);
        }

        [Theory]
        [InlineData("-help")]
        [InlineData("/?")]
        public void HelpPrintsTheOptionList(string arg)
        {
            var (exitCode, output) = Run(arg);

            Assert.Equal(0, exitCode);
            Assert.Contains("-install    Install SWA V2 without prompting", output);
            Assert.Contains("-remove     Remove SWA V2 from the system", output);
        }

        [Fact]
        public void InstallUnpacksMakesTheShortcutAndStartsTheApp()
        {
            Install();

            Assert.True(File.Exists(ExePath));
            Assert.True(File.Exists(Path.Combine(InstallPath, "settings.json")));
            // Waits up to 5 s instead of checking once, since the file can appear after SWASetup
            // has exited.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(InstallPath, "started.log")), 5000));
            Assert.Contains(ExePath, File.ReadAllText(ShortcutPath));
            // A second install over an existing one exits with 1.
            Assert.Equal(1, Run("-install").ExitCode);
        }

        [Fact]
        public void UpdateClosesTheRunningAppAndUnpacksAgain()
        {
            // Runs before any install and before the server starts, and must exit with 1.
            Assert.Equal(1, Run("-update").ExitCode);
            Install();
            File.WriteAllText(ExePath, "old");
            using (var running = StartRunningApp())
            {
                Assert.Equal(0, Run("-update").ExitCode);

                // The update must end the running copy within 5 s.
                Assert.True(running.WaitForExit(5000));
                Assert.Equal(File.ReadAllText(ServedExe), File.ReadAllText(ExePath));
            }
        }

        [Fact]
        public void RepairKeepsConfigFilesAndDropsTheRest()
        {
            Install();
            // Sets up three cases: a changed config that must survive, an extra file that must go,
            // and a missing exe that must return.
            File.WriteAllText(Path.Combine(InstallPath, "settings.json"), "{ \"changed\": true }");
            File.WriteAllText(Path.Combine(InstallPath, "old.dll"), "old");
            File.Delete(ExePath);

            Assert.Equal(0, Run("-repair").ExitCode);

            Assert.Equal("{ \"changed\": true }", File.ReadAllText(Path.Combine(InstallPath, "settings.json")));
            Assert.False(File.Exists(Path.Combine(InstallPath, "old.dll")));
            Assert.True(File.Exists(ExePath));
        }

        [Fact]
        public void RemoveDeletesTheFolderAndTheShortcut()
        {
            Install();
            using (var running = StartRunningApp())
            {
                // Menu: 3 is Uninstall; "n" keeps the running app open, which cancels the uninstall.
                Assert.Contains("Uninstallation failed", Run("", "3\nn\n").Output);
                // The exe still being there shows the declined prompt left the install untouched.
                Assert.True(File.Exists(ExePath));

                Assert.Equal(0, Run("-remove").ExitCode);
                Assert.True(running.WaitForExit(5000));
            }

            Assert.False(Directory.Exists(InstallPath));
            Assert.False(File.Exists(ShortcutPath));
            // Removing again, with nothing installed, exits with 1.
            Assert.Equal(1, Run("-remove").ExitCode);
        }

        [Fact]
        public void MenuReAsksOnAnInvalidChoiceThenInstalls()
        {
            StartServer("0");

            // "5" is rejected, "1" is chosen, and the blank lines answer any later prompts.
            var (exitCode, output) = Run("", "5\n1\n\n\n");

            Assert.Equal(0, exitCode);
            Assert.Contains("Invalid choice", output);
            Assert.True(File.Exists(ExePath));
        }

        [Fact]
        public void AutoUpdateInstallsWithoutTheMenu()
        {
            StartServer("1");

            // Only blank lines are sent; with flag "1" the menu text must not appear.
            var (exitCode, output) = Run("", "\n\n");

            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("What would you like to do?", output);
            Assert.True(File.Exists(ExePath));
        }

        [Fact]
        public void InstallFailsWhenTheHashDiffers()
        {
            StartServer("0");

            // SWAV2_ZIP_SHA256 is set to a value the test expects not to match the served archive.
            Assert.Equal(1, Run("-install", hash: new string('0', 64)).ExitCode);

            Assert.False(File.Exists(ExePath));
        }
    }
}
