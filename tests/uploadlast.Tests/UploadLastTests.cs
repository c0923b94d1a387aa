/*
 * Runs the built program as its own process through dotnet against a pyftpdlib server started per
 * test instance, and checks its exit code, printed text and what ends up in the served folder. The
 * constructor makes a fresh temporary tree, starts the server and waits until it accepts
 * connections; Dispose stops the server and removes the tree. Upload supplies the shared
 * connection arguments, and WriteFile backdates files so a test can decide which one counts as
 * newest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace uploadlast.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against a pyftpdlib server on a free loopback port
    /// with its own temporary folders.
    /// </summary>
    public class UploadLastTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so root_ already exists when
        /// local_ and remote_ are built under it.
        /// </summary>
        readonly string root_ = Directory.CreateTempSubdirectory("uploadlast-").FullName;
        readonly string local_;
        readonly string remote_;
        readonly int port_;
        readonly Process server_;

        public UploadLastTests()
        {
            local_ = Directory.CreateDirectory(Path.Combine(root_, "local")).FullName;
            remote_ = Directory.CreateDirectory(Path.Combine(root_, "remote")).FullName;
            // Binding to port 0 makes the OS pick a free port; the listener is stopped right away
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port_ = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // -w allows writes, -d serves remote_ as the FTP root, and the user and password match
            // the ones Upload sends.
            server_ = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {port_} -w -d {remote_} -u user -P secret")
            { RedirectStandardError = true, RedirectStandardOutput = true });
            // The server's output is redirected but never read elsewhere; these asynchronous reads
            // keep draining it.
            server_.BeginErrorReadLine();
            server_.BeginOutputReadLine();
            // Retries every 100 ms; once i reaches 100 the filter no longer matches, so the
            // SocketException escapes and the constructor fails after 101 attempts, about ten
            // seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port_))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The server is stopped and waited for before the folder it serves is deleted.
            server_.Kill();
            server_.WaitForExit();
            Directory.Delete(root_, true);
        }

        (int ExitCode, string Output) Run(params string[] Args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "uploadlast.dll"));
            foreach (var arg in Args)
                info.ArgumentList.Add(arg);
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        (int ExitCode, string Output) Upload(string Folder, string Password, params string[] More)
        {
            var args = new[] { "-d", Folder, "-r", $"ftp://127.0.0.1:{port_}/", "-u", "user", "-p", Password };
            // Extra options go after the connection arguments, for example "-k", "2" or "-t".
            return Run([.. args, .. More]);
        }

        void WriteFile(string Folder, string Name, string Content, int DaysAgo)
        {
            string path = Path.Combine(Folder, Name);
            File.WriteAllText(path, Content);
            // DaysAgo of 0 leaves the time at now; 2 sets it two days back.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-DaysAgo));
        }

        [Fact]
        public void HelpPrintsUsageAndOptions()
        {
            var result = Run("-h");
            // Help ends with exit code 255, the same code the bad-argument cases expect.
            Assert.Equal(255, result.ExitCode);
            Assert.Contains("Usage:", result.Output);
            Assert.Contains("--timestamp", result.Output);
        }

        [Theory]
        [InlineData("Missing password.", "-d", "x", "-r", "ftp://127.0.0.1/", "-u", "user")]
        [InlineData("`Keep' parameter must be greater than zero.", "-d", "x", "-r", "ftp://127.0.0.1/", "-u", "user", "-p", "secret", "-k", "0")]
        [InlineData("Could not convert string `x' to type Int32 for option `-k'.", "-k", "x")]
        public void BadArgumentsPrintMessageAndUsage(string Message, params string[] Args)
        {
            var result = Run(Args);
            Assert.Equal(255, result.ExitCode);
            Assert.StartsWith(Message, result.Output);
            Assert.Contains("Usage:", result.Output);
            Assert.Empty(Directory.GetFileSystemEntries(remote_));
        }

        [Fact]
        public void UploadsNewestFileUnderItsOwnName()
        {
            WriteFile(local_, "old.txt", "old", 2);
            WriteFile(local_, "new.txt", "new", 0);
            var result = Upload(local_, "secret");
            Assert.Contains("File uploaded.", result.Output);
            Assert.Equal(new[] { Path.Combine(remote_, "new.txt") }, Directory.GetFiles(remote_));
            Assert.Equal("new", File.ReadAllText(Path.Combine(remote_, "new.txt")));
        }

        [Fact]
        public void TimestampOptionAddsTimeToName()
        {
            WriteFile(local_, "backup.zip", "data", 0);
            Upload(local_, "secret", "-t");
            string name = Path.GetFileName(Assert.Single(Directory.GetFiles(remote_)));
            Assert.Matches(@"^backup-\d{8}-\d{6}\.zip$", name);
        }

        [Fact]
        public void PruningKeepsNewestFiles()
        {
            // r1 is two days old, r2 three and r3 four; new.bak is uploaded today, so keeping 2
            // leaves new.bak and r1.bak.
            for (int i = 1; i <= 3; i++)
                WriteFile(remote_, $"r{i}.bak", "old", i + 1);
            WriteFile(local_, "new.bak", "new", 0);
            var result = Upload(local_, "secret", "-k", "2");
            Assert.Contains("Deleting file r2.bak", result.Output);
            Assert.Contains("Deleting file r3.bak", result.Output);
            // Sorting the names makes the check independent of the order in which files are
            // listed.
            Assert.Equal(new[] { "new.bak", "r1.bak" }, Array.ConvertAll(Directory.GetFiles(remote_), Path.GetFileName).Order());
        }

        [Fact]
        public void ErrorsAreReportedAndNothingIsUploaded()
        {
            // The missing folder, the empty folder and the rejected login each leave the remote
            // folder empty.
            Assert.StartsWith("Can't find folder: " + Path.Combine(root_, "missing"), Upload(Path.Combine(root_, "missing"), "secret").Output);
            Assert.StartsWith("No file found.", Upload(local_, "secret").Output);
            WriteFile(local_, "new.txt", "new", 0);
            var result = Upload(local_, "wrong");
            Assert.Contains("(530) Not logged in.", result.Output);
            Assert.Contains("530 Authentication failed.", result.Output);
            Assert.Empty(Directory.GetFileSystemEntries(remote_));
        }
    }
}
