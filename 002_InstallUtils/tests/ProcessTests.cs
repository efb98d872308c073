/*
 * Runs the process helpers of BatchFiles, RunProcess and Utilities against real shell scripts and
 * processes in a fresh temporary directory. Script writes a /bin/sh script there and makes it
 * executable, and each test checks return values, captured output and any form the helpers open.
 * Callbacks passed to Answer record the form's contents and click a button. Several cases write
 * more output than a pipe holds, to show the helpers do not hang.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace InstallUtils.Tests
{
    public class ProcessTests : SetupWindow
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own directory
        /// named by a new GUID.
        /// </summary>
        private string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private string Script(string name, string body)
        {
            string path = Path.Combine(dir, name);
            // The shebang lets the file be started directly as an executable.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            return Executable(path);
        }

        private static string Executable(string path)
        {
            // Waits for chmod so the file can be started at once.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void RunBatchShowsTheOutputOfAFailedScriptUnlessSilent()
        {
            BatchFiles batch = new BatchFiles();
            batch.WindowTitle = Title;
            string failing = Script("fail.sh", "echo built part; echo broken >&2; exit 3");
            string shown = null;
            Answer<DisplayForm>(f =>
            {
                // Joins the title, the single label and the single text box so that one comparison
                // checks all three.
                shown = f.Text + "|" + f.Controls.OfType<Label>().Single().Text + "|" + f.Controls.OfType<TextBox>().Single().Text;
                Click(f, "Close");
            });

            // A script that exits with 0 gives an empty string, even though it printed.
            Assert.Equal("", batch.RunBatch(Script("ok.sh", "echo fine"), dir, false, false));
            // With the third argument true, a failing script returns its standard output and opens
            // no form.
            Assert.Equal("built part\n", batch.RunBatch(failing, dir, true, false));
            Assert.Null(shown);
            // Without it, the same output comes back, and the form shows the path in its title and
            // the exit code in its label.
            Assert.Equal("built part\n", batch.RunBatch(failing, dir, false, false));
            Assert.Equal("Error Running " + failing + "|Exit Code: 3|built part\n", shown);

            // More error output than a pipe holds, before the output ends.
            string noisy = Script("noisy.sh", "seq 40000 >&2; echo done; exit 1");
            // Runs on a task so that a deadlock on a full error pipe fails the 20-second wait
            // instead of hanging the run.
            System.Threading.Tasks.Task<string> noisyRun = System.Threading.Tasks.Task.Run(() => batch.RunBatch(noisy, dir, true, false));
            Assert.True(noisyRun.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("done\n", noisyRun.Result);
            Assert.NotEqual("", batch.RunBatch(Path.Combine(dir, "missing.sh"), dir, true, false));

            // With a title that matches no window, the script is not run: the file it would touch
            // never appears.
            batch.WindowTitle = "No such window";
            Assert.Equal("", batch.RunBatch(Script("touch.sh", "touch ran"), dir, true, false));
            Assert.False(File.Exists(Path.Combine(dir, "ran")));
        }

        [Fact]
        public void RunExeReportsExitCodeOutputAndTimeout()
        {
            RunProcess run = new RunProcess();
            // StdOutput loses the trailing newlines and the blank line, but ErrOutput keeps its
            // newline.
            Assert.True(run.RunExe(Script("ok.sh", "echo 1.0; echo; echo warn >&2"), "", 10));
            Assert.Equal("1.0", run.StdOutput);
            Assert.Equal("warn\n", run.ErrOutput);

            Assert.False(new RunProcess().RunExe(Script("fail.sh", "exit 2"), "", 10));
            // More output than a pipe holds.
            Assert.True(run.RunExe(Script("big.sh", "exec seq 40000"), "", 10));
            Assert.EndsWith("\n40000", run.StdOutput);

            run = new RunProcess();
            // exec makes sleep the started process itself, so no shell child holds the pipes after
            // the timeout.
            string slow = Script("slow.sh", "exec sleep 30");
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(run.RunExe(slow, "", 1));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
            Assert.StartsWith(slow + " process timed out! ", run.ErrOutput);
        }

        [Fact]
        public void VerifyStringsWarnsWhenTheStringsDiffer()
        {
            Utilities utilities = new Utilities();
            Assert.Equal("1", utilities.VerifyStrings("secret", "secret", "", ""));
            string warned = null;
            Answer<Form>(f =>
            {
                warned = f.Text;
                Click(f, "OK");
            });
            // The comparison is case-sensitive, so this returns 0 and opens the Verify Passwords
            // form.
            Assert.Equal("0", utilities.VerifyStrings("secret", "Secret", "", ""));
            Assert.Equal("Verify Passwords", warned);
        }

        [Fact]
        public void CheckForRunningProcessAndCloseRunningProcessActOnRealProcesses()
        {
            Utilities utilities = new Utilities();
            // A copy of sleep under a name of its own, so that no other process is closed.
            string sleeper = Path.Combine(dir, "iu-sleeper");
            File.Copy("/bin/sleep", sleeper);
            using (Process process = Process.Start(Executable(sleeper), "30"))
            {
                // The started process takes its name once it has been exec'd.
                System.Threading.Thread.Sleep(500);
                // The lookup matches part of a name, and it is case-sensitive.
                Assert.True(utilities.CheckForRunningProcess("u-sleep"));
                Assert.False(utilities.CheckForRunningProcess("iu-Sleep"));
                // HasExited is checked right after, so this returns only once the process has
                // ended.
                utilities.CloseRunningProcess("iu-sleeper", 10);
                Assert.True(process.HasExited);
                Assert.False(utilities.CheckForRunningProcess("u-sleep"));
            }

            // A process that exits on its own while the one before it is waited for does not stop
            // the ones after it from being closed.
            string shell = Path.Combine(dir, "iu-shell");
            File.Copy("/bin/sh", shell);
            Executable(shell);
            // The first shell ignores TERM and lives about 3 seconds, and the second ends after 1
            // second while the first is still being waited for. The trailing true keeps each shell
            // from replacing itself with sleep, so each keeps the name iu-shell.
            using (Process waited = Process.Start(shell, "-c \"trap '' TERM; sleep 3; true\""))
            using (Process exiting = Process.Start(shell, "-c \"sleep 1; true\""))
            using (Process last = Process.Start(shell, "-c \"sleep 30; true\""))
            {
                System.Threading.Thread.Sleep(500);
                utilities.CloseRunningProcess("iu-shell", 10);
                Assert.True(last.HasExited);
            }
        }

        [Fact]
        public void WriteToWinLogWritesAnEntry()
        {
            // Mono then keeps the event log as files under this directory, so the entry can be
            // read back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            new Utilities().WriteToWinLog("Installed version 2", "warning", "InstallUtils.Tests", "");
            string entry = Directory.GetFiles(Path.Combine(dir, "Application"), "*", SearchOption.AllDirectories)
                .Select(File.ReadAllText).Single(text => text.Contains("Installed version 2"));
            // The type string warning must map to EventLogEntryType.Warning, which is stored as
            // its integer value.
            Assert.Contains("EntryType: " + (int)EventLogEntryType.Warning, entry);
        }
    }
}
