/*
 * Drives the built service as a separate dotnet process and checks its interactive set-up and its
 * service start from outside. Each test gets its own temporary HOME, and the stub folder inside it
 * holds the registry value and event-log files the service writes, so tests read those files
 * directly. Child starts the process, gathers stdout and stderr into one buffer, and lets a test
 * wait for text, send keys and wait for exit. RunSetup and Save answer the set-up prompts in
 * order; the service tests then start a second Child that runs on the settings saved that way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Warp10.Framework.BaseObjects;
using Xunit;

namespace ExportFileGenerator.Tests
{
    /// <summary>
    /// Runs the built service (ExportFileGeneratorSvc.dll) as a child process with HOME and
    /// WINDOWS_STUB_ROOT in a temp folder: in a pseudo-terminal (script) for the interactive
    /// set-up, with standard input redirected for the service path. No database is reachable.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The server names port 1 on the loopback address, and the running-service test waits for
        /// the service to log an error while clearing record locks.
        /// </summary>
        private const string Server = "127.0.0.1,1", Database = "ExportDb", User = "exporter", Password = "S3cret-Pw0rd";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own HOME and stub root,
        /// and Dispose removes them.
        /// </summary>
        private readonly string m_home = Directory.CreateTempSubdirectory("efg-program-").FullName;

        private string StubRoot => Path.Combine(m_home, "stub");
        /// <summary>
        /// The file the stub registry keeps for the saved configuration; the Ctrl+C test compares
        /// its contents before and after a second set-up run.
        /// </summary>
        private string SavedValue => Path.Combine(StubRoot, "registry", "HKEY_LOCAL_MACHINE", "Software", "PELRAVIA", "ExportFileGeneratorConfig.value");
        /// <summary>
        /// Reads the whole log again on each access, so tests read it only after the service has
        /// exited.
        /// </summary>
        private string EventLogText => File.ReadAllText(Path.Combine(StubRoot, "eventlog", "Application.log"));

        public void Dispose()
        {
            // Deletion errors are swallowed so that a file still held open does not turn a passing
            // test into a failure.
            try { Directory.Delete(m_home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// One child process whose stdout and stderr lines are gathered, in arrival order, into one
        /// shared buffer.
        /// </summary>
        private sealed class Child : IDisposable
        {
            private readonly Process m_process;
            private readonly StringBuilder m_output = new StringBuilder();

            public Child(string home, bool terminal)
            {
                string dll = Path.Combine(AppContext.BaseDirectory, "ExportFileGeneratorSvc.dll");
                // In terminal mode dotnet runs under script, which gives it a pseudo-terminal: -q
                // quiet, -f flush, -e pass on the child's exit code, -c run the command, and
                // /dev/null as the typescript so nothing is recorded.
                ProcessStartInfo psi = terminal
                    ? new ProcessStartInfo("script") { ArgumentList = { "-qfec", $"exec dotnet '{dll}'", "/dev/null" } }
                    : new ProcessStartInfo("dotnet") { ArgumentList = { dll } };
                psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.WorkingDirectory = home;
                psi.Environment["HOME"] = home;
                psi.Environment["WINDOWS_STUB_ROOT"] = Path.Combine(home, "stub");
                psi.Environment["TERM"] = "xterm";
                // Without XDG_DATA_HOME the per-user data folder falls back to HOME/.local/share,
                // which is where the set-up test reads the encryption key.
                psi.Environment.Remove("XDG_DATA_HOME");
                m_process = new Process { StartInfo = psi };
                // The two events fire on background threads, so both append under the same lock
                // that Output reads under.
                m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
                m_process.ErrorDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
                m_process.Start();
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
            }

            public string Output { get { lock (m_output) return m_output.ToString(); } }
            public bool HasExited => m_process.HasExited;

            public void WaitFor(string text, int seconds = 30)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                // Polls every 50 ms and also stops when the process exits, so a child that dies
                // early fails at once with its output instead of after the full timeout.
                while (!Output.Contains(text) && DateTime.UtcNow < end && !m_process.HasExited)
                    Thread.Sleep(50);
                Assert.True(Output.Contains(text), $"'{text}' not seen within {seconds}s. Output:\n{Output}");
            }

            /// <summary>
            /// Adds no line ending; the caller includes "\r" wherever Enter is meant.
            /// </summary>
            public void Send(string keys) { m_process.StandardInput.Write(keys); m_process.StandardInput.Flush(); }

            public void WaitForExit(int seconds = 30)
            {
                // The timeout is in milliseconds, so the default of 30 s becomes 30000.
                Assert.True(m_process.WaitForExit(seconds * 1000), $"Still running after {seconds}s. Output:\n{Output}");
                m_process.WaitForExit();   // the timed wait does not wait for the output to be read to its end
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, which in terminal mode includes dotnet
                // under script. The catch covers a process that can no longer be queried.
                try { if (!m_process.HasExited) m_process.Kill(true); m_process.WaitForExit(10000); }
                catch (InvalidOperationException) { }
                m_process.Dispose();
            }
        }

        /// <summary>Answers the set-up prompts (an empty answer is Enter) and leaves with the given key.</summary>
        private string RunSetup(string[] answers, string lastKey)
        {
            using Child setup = new Child(m_home, terminal: true);
            // Waited for in this order, and answers[i] is sent after prompts[i], so answers needs
            // at least five entries.
            string[] prompts = { "Enter SQL Server Name", "Enter SQL Database Name", "Enter SQL User Name", "Enter SQL Password", "write a test file" };
            for (int i = 0; i < prompts.Length; i++)
            {
                setup.WaitFor(prompts[i]);
                setup.Send(answers[i] + "\r");
            }
            setup.WaitFor("Press any key to save");
            setup.Send(lastKey);
            if (lastKey == "\u0003")
                setup.WaitForExit();
            else
                setup.WaitFor("Configuration saved to registry successfully");
            // Output is read before the using declaration disposes the child.
            return setup.Output;
        }

        private void Save(string testPath) => RunSetup(new[] { Server, Database, User, Password, testPath }, "s");

        [Fact]
        public void InteractiveSetup_SavesEncrypted_OffersSavedValues_CtrlCLeavesWithoutSaving()
        {
            string testPath = Path.Combine(m_home, "out");
            // First run enters every value and saves with "s".
            string first = RunSetup(new[] { Server, Database, User, Password, testPath }, "s");
            // The connection string is echoed without its password.
            Assert.Contains($"Data Source={Server};Initial Catalog={Database};User ID={User};Encrypt=True", first);
            Assert.DoesNotContain(Password, first);
            string saved = File.ReadAllText(SavedValue);
            Assert.DoesNotContain(Password, saved);
            string key = File.ReadAllText(Path.Combine(m_home, ".local", "share", "Warp10", "remote-encryption.key")).Trim();
            // Decrypting the stored value with the key from HOME shows the password as a quoted
            // string, so it is stored encrypted rather than dropped.
            Assert.Contains($"\"{Password}\"", BaseCrypto.DecryptAESStringAsync(saved, key).Result);
            Assert.DoesNotContain(Server, saved);
            Assert.DoesNotContain(Database, saved);

            // Second run answers every prompt with Enter alone, so it only shows the saved
            // defaults, with the password masked, and then leaves with Ctrl+C.
            string second = RunSetup(new[] { "", "", "", "", "" }, "\u0003");
            foreach (string shown in new[] { $"Server Name ({Server})", $"Database Name ({Database})", $"User Name ({User})", "Password (********)", $"({testPath})" })
                Assert.Contains(shown, second);
            Assert.DoesNotContain(Password, second);
            Assert.Contains("Exiting without saving", second);
            // The saved value is byte-for-byte unchanged after leaving without saving.
            Assert.Equal(saved, File.ReadAllText(SavedValue));
        }

        [Fact]
        public void ServiceStart_WithSavedSettings_ClearsLocksAndKeepsRunning()
        {
            // The test folder must exist here, otherwise the service ends with "Test path does not
            // exist".
            string testPath = Directory.CreateDirectory(Path.Combine(m_home, "out")).FullName;
            Save(testPath);
            using Child service = new Child(m_home, terminal: false);
            service.WaitFor("Writing testFile " + testPath);
            // Allows 60 s because the lock clearing only logs its error after the connection to
            // port 1 has failed.
            service.WaitFor("Error clearing record locks for " + Environment.MachineName, 60);
            // After a pause the service must still be running, must not have prompted, and must
            // have removed its test file.
            Thread.Sleep(2000);
            Assert.False(service.HasExited, service.Output);
            Assert.DoesNotContain("Enter SQL Server Name", service.Output);
            Assert.Empty(Directory.GetFiles(testPath));
        }

        [Theory]
        [InlineData("", "Error loading config")]
        [InlineData("missing", "Test path does not exist")]
        [InlineData("/proc", "Unable to create/delete test file")]
        public void ServiceStart_EndsWithLoggedError(string testPath, string error)
        {
            // "" saves nothing, so no configuration exists; "missing" becomes a folder that is
            // never made; "/proc" exists but has no room for a test file.
            if (testPath != "")
                Save(testPath == "missing" ? Path.Combine(m_home, "missing") : testPath);
            using Child service = new Child(m_home, terminal: false);
            service.WaitForExit();
            Assert.Contains(error, service.Output);
            Assert.Contains(error, EventLogText);
            Assert.DoesNotContain("Enter SQL Server Name", service.Output);
        }

        [Fact]
        public void EveryMessage_ReachesEventLogWithVersionAndSettings_NeverPassword_AndConsole()
        {
            string testPath = Path.Combine(m_home, "missing");
            Save(testPath);
            using Child service = new Child(m_home, terminal: false);
            service.WaitForExit();

            // The expected version is read from the DLL's own assembly metadata.
            string version = AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "ExportFileGeneratorSvc.dll")).Version!.ToString();
            string log = EventLogText;
            // Each event-log entry starts with the header; Skip(1) drops the text before the first
            // one. For example "xExport File Generator v1.0..." splits into "x" and "1.0...", and
            // only the second is kept.
            string[] entries = log.Split("Export File Generator v").Skip(1).ToArray();
            Assert.True(entries.Length >= 3, log);
            Assert.All(entries, e => Assert.StartsWith(version + Environment.NewLine + "Config: SqlServer: ", e));
            string settings = $"Config: SqlServer: {Server}, Database: {Database}, User: {User}, TestPath: {testPath}";
            // The settings line is followed by the error on its own line, indented with " - ".
            Assert.Contains(settings + Environment.NewLine + " - Test path does not exist", log);
            Assert.DoesNotContain(Password, log);
            // Each message must show up both in the event log and on the console.
            foreach (string message in new[] { "Configuration loaded from registry", "Config JSON data loaded successfully", "Test path does not exist (" + testPath + ")" })
            {
                Assert.Contains(message, log);
                Assert.Contains(message, service.Output);
            }
        }
    }
}
