/*
 * Integration tests that start a stub FTP server over a temporary folder of server-side files, run
 * the built updater under Mono in another temporary folder, then check which files it wrote or
 * left and what it printed. Each test builds a local folder with newFolder, calls run with the
 * version to serve, the file names to serve and the updater's arguments, then inspects the results
 * with read. run picks a free loopback port, starts the server, waits until it accepts
 * connections, points the updater at it through AFCG_SERVER and kills the server afterwards. The
 * stub and executable paths are resolved from root, which is found once by walking up from the
 * test output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AFCG_Updater.Tests
{
    /// <summary>
    /// Runs the built updater under Mono, in a fresh folder, against stubs/ftp-server serving a fresh folder.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Computed once when the type initializes; if no ancestor has stubs/ftp-server,
        /// GetDirectoryName eventually returns null and Path.Combine throws, failing every test.
        /// </summary>
        static readonly string root = findRoot();

        static string findRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "ftp-server")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        static string newFolder(Dictionary<string, string> files = null)
        {
            // A new GUID folder per call keeps tests from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "afcg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (KeyValuePair<string, string> file in files ?? new Dictionary<string, string>())
            {
                string path = Path.Combine(dir, file.Key);
                // Keys may hold subfolders, so "Images/Menu/start.jpg" needs Images/Menu created
                // before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
            return dir;
        }

        static string read(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            // A missing file reads as null, so tests can assert that the updater did not create
            // it.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Serves version.txt and the named files under AFCG/, runs the updater with args in local and returns what it printed.
        /// </summary>
        static string run(string local, string version, string[] names, params string[] args)
        {
            // Each served file holds "server " plus its name, so a test can tell a downloaded copy
            // from a local one.
            Dictionary<string, string> served = new Dictionary<string, string> { ["AFCG/version.txt"] = version + "\n" };
            foreach (string name in names)
            {
                served["AFCG/" + name] = "server " + name;
            }
            // Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
            // stub server can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProcessStartInfo serverInfo = new ProcessStartInfo(Path.Combine(root, "stubs", "ftp-server")) { RedirectStandardOutput = true, RedirectStandardError = true };
            serverInfo.ArgumentList.Add(newFolder(served));
            serverInfo.ArgumentList.Add(port.ToString());
            using Process server = Process.Start(serverInfo);
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                for (int i = 0; ; i++)
                {
                    // Polls until the server accepts a connection; after 100 failed tries at 100
                    // ms each, the filter turns false and the SocketException fails the test.
                    try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                    catch (SocketException) when (i < 100) { Thread.Sleep(100); }
                }
                // The parent folder of the test output is the build configuration, so the updater
                // is taken from the same configuration's output.
                string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = local, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add(Path.Combine(root, "src", "bin", configuration, "net48", "AFCG_Updater.exe"));
                foreach (string arg in args)
                {
                    info.ArgumentList.Add(arg);
                }
                info.Environment["AFCG_SERVER"] = "ftp://127.0.0.1:" + port + "/AFCG/";
                info.Environment["MONO_IOMAP"] = "all";
                using Process updater = Process.Start(info);
                updater.BeginErrorReadLine();
                // Closing stdin means any prompt reads end of input instead of waiting forever.
                updater.StandardInput.Close();
                // Stdout is read asynchronously before waiting, and stderr is drained, so a full
                // pipe cannot block the updater.
                Task<string> output = updater.StandardOutput.ReadToEndAsync();
                // Fails the test if the updater runs longer than two minutes.
                Assert.True(updater.WaitForExit(120000));
                return output.Result;
            }
            finally
            {
                // Kills the server's whole process tree even when the updater or an assertion
                // fails.
                server.Kill(true);
            }
        }

        [Fact]
        public void NoArgumentsRefreshesOnlyAfcgExe()
        {
            string local = newFolder();
            // readme.txt is served too, so its absence shows that a run without arguments fetches
            // only AFCG.exe.
            string output = run(local, "1.0.0.0", new[] { "AFCG.exe", "readme.txt" });
            Assert.Contains("Downloading file: AFCG.exe ...Complete.", output);
            Assert.Equal("server AFCG.exe", read(local, "AFCG.exe"));
            Assert.Null(read(local, "readme.txt"));
            Assert.Null(read(local, "version.txt"));
        }

        [Fact]
        public void AllFetchesMissingFilesKeepsExistingOnesAndRefreshesAfcgExe()
        {
            string local = newFolder(new Dictionary<string, string> { ["readme.txt"] = "local", ["AFCG.exe"] = "old" });
            // The existing readme.txt must stay "local", while the existing "old" AFCG.exe is
            // still replaced.
            run(local, "1.0.0.0", new[] { "AFCG.exe", "readme.txt", "new.exe", "update.bat", "Images/title.jpg", "Images/Menu/start.jpg" }, "/all");
            Assert.Equal("server Images/title.jpg", read(local, "Images/title.jpg"));
            Assert.Equal("server Images/Menu/start.jpg", read(local, "Images/Menu/start.jpg"));
            Assert.Equal("server AFCG.exe", read(local, "AFCG.exe"));
            Assert.Equal("local", read(local, "readme.txt"));
            // the updater's own files are not game files
            Assert.Null(read(local, "new.exe"));
            Assert.Null(read(local, "update.bat"));
        }

        [Fact]
        public void AllFullReplacesExistingFiles()
        {
            string local = newFolder(new Dictionary<string, string> { ["readme.txt"] = "local" });
            run(local, "1.0.0.0", new[] { "AFCG.exe", "readme.txt" }, "/all", "/full");
            Assert.Equal("server readme.txt", read(local, "readme.txt"));
        }

        [Fact]
        public void NoImagesSkipsJpgFiles()
        {
            string local = newFolder();
            run(local, "1.0.0.0", new[] { "AFCG.exe", "readme.txt", "Images/title.jpg" }, "/all", "/noImages");
            Assert.Null(read(local, "Images/title.jpg"));
            Assert.Equal("server readme.txt", read(local, "readme.txt"));
        }

        [Fact]
        public void NewerServerVersionFetchesTheSelfUpdateInstead()
        {
            string local = newFolder();
            run(local, "9.0.0.0", new[] { "AFCG.exe", "update.bat", "new.exe" });
            Assert.Equal("server update.bat", read(local, "update.bat"));
            Assert.Equal("server new.exe", read(local, "new.exe"));
            Assert.Null(read(local, "AFCG.exe"));
        }

        [Fact]
        public void FileTheServerLacksIsReportedAndTheRunGoesOn()
        {
            // Only version.txt is served, so the AFCG.exe download fails, and the run must still
            // print its completion line.
            string output = run(newFolder(), "1.0.0.0", new string[0]);
            Assert.Contains("Downloading file: AFCG.exe ...Failed to complete.\r\nUpdate complete.", output);
        }
    }
}
