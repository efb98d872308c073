using System;
using System.Diagnostics;

namespace InstallUtils
{
    // This class hides some ugly detail in running a process and
    // collecting the error/standard output.
    // NOTE: This class must be public in order for .NET to expose it as a ProgId and create a ClsId
    [System.Runtime.InteropServices.ComVisible(true)]
    public class RunProcess
    {
        private string _stdOutput;
        private string _errOutput;

        public string StdOutput
        {
            get { return _stdOutput; }
        }

        public string ErrOutput
        {
            get { return _errOutput; }
        }

        // Runs an external process.
        public bool RunExe(string sExeFile, string sArguments, int iTimeOutSeconds)
        {
            ProcessStartInfo start = null;
            Process RunProc = null;

            int ToolExitCode;

            // Process start info calls for running a process containing .exe
            try
            {
                // Nothing of an earlier run is kept
                _stdOutput = null;
                _errOutput = null;

                // Clean up input data
                if (sExeFile.Contains(Convert.ToChar(0).ToString()))
                    sExeFile = sExeFile.Replace(Convert.ToChar(0).ToString(), "");

                // A null file name or argument string throws here, so the catch reports it and the
                // method returns false.
                if (sArguments.Contains(Convert.ToChar(0).ToString()))
                    sArguments = sArguments.Replace(Convert.ToChar(0).ToString(), "");

                // Try and build the process info...
                start = new ProcessStartInfo(sExeFile, sArguments);
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                // Redirecting the output streams requires UseShellExecute to be false.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;

                // Set up the object to run the process
                RunProc = new Process();
                RunProc.StartInfo = start;

                // Both streams are read from the start, so a process that writes more than a pipe
                // holds is not blocked. A negative timeout skips the wait, so the results below
                // are waited for until the process closes its output streams.
                RunProc.Start();
                System.Threading.Tasks.Task<string> errRead = RunProc.StandardError.ReadToEndAsync();
                System.Threading.Tasks.Task<string> stdRead = RunProc.StandardOutput.ReadToEndAsync();

                // Allows the timeout on the running process to be set to
                // infinite
                if (iTimeOutSeconds >= 0)
                {
                    // Time out is in milliseconds
                    RunProc.WaitForExit(iTimeOutSeconds * 1000);

                    // If we haven't exited, then assume it's hung
                    if (!RunProc.HasExited)
                    {
                        RunProc.Kill();
                        // Assigning rather than appending puts the timeout note first; the error
                        // stream text is added after it.
                        _errOutput = sExeFile + " process timed out! ";
                    }
                }

                // start running the process, and read in the output
                _errOutput += errRead.Result;
                // Trailing line breaks are removed, so "1.0\r\n" becomes "1.0".
                _stdOutput = stdRead.Result.TrimEnd('\r', '\n');

                // The streams can close before the process has fully exited.
                RunProc.WaitForExit();
                // NOTE: This value may not be meaningful to all Exe files.
                ToolExitCode = RunProc.ExitCode;

                Console.WriteLine("Exit Code: {0}", RunProc.ExitCode);

                if (ToolExitCode != 0)
                    // Tool returned an error code
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                // Unable to call the specified tool
                Console.WriteLine(e.Message);
                // This replaces any timeout note or error text gathered before the exception.
                _errOutput = "Error in RunProcess: " + e.Message;

                return false;
            }
            finally
            {
                // Needed to prevent errors from indicating that the file is locked.
                if (RunProc != null)
                {
                    try
                    {
                        // After a normal return the process has already exited, so it is only
                        // killed when an exception left it running.
                        if (!RunProc.HasExited)
                            RunProc.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // The process was never started
                    }

                    RunProc.Dispose();
                    RunProc = null;
                }
            }
        }
    }
}
