/*
 * Runs a program or batch file as a child process and captures its standard output and error, but
 * only when a top-level window whose title equals WindowTitle is found; that window becomes the
 * owner of the error dialog. Set WindowTitle before calling RunBatch. The result is an empty
 * string for a zero exit code or when no window is found. It is the captured standard output for a
 * nonzero exit code, and the exception message when starting or reading the process throws.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace InstallUtils
{
    [ComVisible(true)]
    public class BatchFiles
    {
        private string windowTitle = "";

        /// <summary>
        /// With a null class name, the user32 lookup matches a top-level window by its exact title
        /// only, and returns IntPtr.Zero when none matches.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string ClassName, string WindowText);

        public string WindowTitle
        {
            get { return windowTitle; }
            set { windowTitle = value; }
        }

        public string RunBatch(string file, string workingDir, bool silent, bool useConsole)
        {
            IntPtr hwnd = FindWindow(null, windowTitle);

            if (hwnd != IntPtr.Zero)
            {
                Process process = new Process();
                string returnMsg = "";
                string spOutput = "";
                string spErrOutput = "";

                try
                {
                    // Create parent window reference
                    WindowWrapper wrapper = new WindowWrapper(hwnd);

                    // Redirecting the output streams requires UseShellExecute to be false, so the
                    // file is started directly rather than through the shell.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = file;
                    process.StartInfo.WorkingDirectory = workingDir;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // useConsole only controls whether a console window is created; output goes to
                    // the redirected pipes either way.
                    if (useConsole)
                    {
                        process.StartInfo.CreateNoWindow = false;
                    }
                    else
                    {
                        process.StartInfo.CreateNoWindow = true;
                    }
                    // Stderr is read on another thread while stdout is read here, so a batch file
                    // that fills the stderr pipe first does not block.
                    process.Start();
                    System.Threading.Tasks.Task<string> errRead = process.StandardError.ReadToEndAsync();
                    // capture all output
                    spOutput = process.StandardOutput.ReadToEnd();
                    // capture all error output
                    spErrOutput = errRead.Result;
                    // wait for process to exit    
                    process.WaitForExit();
                    // capture exit code
                    int exitCode = process.ExitCode;
                    Console.WriteLine("Exit Code: {0}", process.ExitCode);

                    // Example: exit code 2 with silent false shows the dialog with the output and
                    // then returns that output; with silent true the output is returned without a
                    // dialog.
                    if (exitCode != 0)
                    {
                        if (!silent)
                        {
                            DisplayForm df = new DisplayForm("Error Running " + file, "Exit Code: " + exitCode.ToString(), spOutput);
                            df.ShowDialog(wrapper);
                            df.Close();
                            df.Dispose();
                        }

                        returnMsg = spOutput;
                    }

                    return returnMsg;
                }
                catch (Exception ex)
                {
                    // A failure to start, such as a missing file, reaches the caller as the
                    // exception text, in the same non-empty string form as failing output.
                    return ex.Message;
                }
                finally
                {
                    // ensure process is cleaned up
                    if (process != null)
                    {
                        try
                        {
                            // HasExited throws InvalidOperationException when Start was never
                            // reached, and the catch below absorbs it; a process still running
                            // after an exception is killed here.
                            if (!process.HasExited)
                                process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // The process was never started
                        }
                        process.Dispose();
                        process = null;
                    }
                }
            }
            else
            {
                return "";
            }
        }
    }
}
