/*
 * Gives COM callers helpers for processes, Windows services, the event log and local group
 * membership. Every method except VerifyStrings and WriteToWinLog catches its own exceptions and
 * logs them through WriteToWinLog under the source name "MSI Installer". Those methods report
 * failure only as false, "NA" or by doing nothing, so nothing is thrown back to the caller.
 * WriteToWinLog itself discards any exception, so a failed log write is silent. Timeouts arrive in
 * seconds and are multiplied by 1000 before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;
using System.DirectoryServices;

namespace InstallUtils
{
    [ComVisible(true)]
    public class Utilities
    {
        private string _sUsername = string.Empty;
        private string _sPassword = string.Empty;
        private bool _bCanceled = false;

        #region Getter Methods

        public string Username
        {
            get { return _sUsername; }
        }

        public string Password
        {
            get { return _sPassword; }
        }
        public bool Canceled
        {
            get { return _bCanceled; }
        }

        #endregion


        /// <summary>
        /// Returns the strings "1" or "0" rather than a bool. The comparison is ordinal and
        /// case-sensitive, and two nulls count as equal. On a mismatch, a warning box with no owner
        /// window is shown before "0" is returned.
        /// </summary>
        public string VerifyStrings(string sString1, string sString2, string sMessage, string sCaption)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Password entries do not match! Please re-enter passwords.";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Verify Passwords";
            }
            
            if (sString1 == sString2)
            {
                return "1";
            }
            else
            {
                MessageBox.Show(sMessage, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return "0";
            }
        }

        /// <summary>
        /// Asks each process with the given name (without the .exe extension) to close through its
        /// main window, and never forces it. Each wait can use the full timeout, so three matches
        /// with timeoutSeconds 10 can take up to 30 seconds. A process with no main window gets no
        /// close message and still uses its full wait unless it exits on its own.
        /// </summary>
        public void CloseRunningProcess(string sProcessName, int timeoutSeconds)
        {
            Process[] arrProcs = null;
            Process localById = null;

            try
            {
                int timeout = timeoutSeconds * 1000;

                arrProcs = Process.GetProcessesByName(sProcessName);

                foreach (Process p in arrProcs)
                {
                    // Opens a second handle by id, disposed before the next one. A process that
                    // has exited before its turn is skipped.
                    try
                    {
                        localById = Process.GetProcessById(p.Id);
                        localById.CloseMainWindow();
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    catch (InvalidOperationException)
                    {
                        // Mono still finds its own child that has exited, and throws here.
                        continue;
                    }
                    // The result of WaitForExit is not checked, so a process still running when
                    // the timeout ends is left running and the loop moves on.
                    localById.WaitForExit(timeout);
                    localById.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any other exception, from the name lookup or a wait, ends the loop at that
                // process and is only logged.
                WriteToWinLog("Error closing running process " + sProcessName + "! " + ex.Message, "Error", "MSI Installer", "");
            }
            finally
            {
                // ensure process is cleaned up
                if (arrProcs != null)
                {
                    foreach (Process p in arrProcs)
                    {
                        p.Dispose();
                    }
                    arrProcs = null;
                }
                
                // Covers a handle left open when an exception skipped the Dispose call inside the
                // loop.
                if (localById != null)
                {
                    localById.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Matches by substring and case-sensitively, so "svc" finds a process named mysvc but
        /// "SVC" does not. An empty name matches any process, and a null name throws, is logged and
        /// yields false.
        /// </summary>
        public bool CheckForRunningProcess(string sProcessName)
        {
            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process p in procs)
                {
                    if (p.ProcessName.Contains(sProcessName))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error checking for running process " + sProcessName + "! " + ex.Message, "Error", "MSI Installer", "");
                return false;
            }
        }


        /// <summary>
        /// Constructing ServiceController does not contact the service manager; reading Status
        /// does. For an unknown name, Status throws InvalidOperationException, which returns false
        /// without a log entry. Other errors, such as an empty name rejected by the constructor,
        /// are logged and also return false.
        /// </summary>
        public bool CheckIfServiceExists(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                // Test if service exists by trying to get its status
                // If it doesn't exist, an InvalidOperationException will be thrown
                sc = new ServiceController(serviceName);

                ServiceControllerStatus scstatus = sc.Status; // This will throw if service doesn't exist
                return true; // Service exists
            }
            catch (InvalidOperationException)
            {
                // Service doesn't exist
                return false;
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error checking for running service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
                return false;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }

        /// <summary>
        /// Any status other than Stopped counts as running, including StartPending, StopPending and
        /// Paused. A service that does not exist throws from Status and lands in the catch, so it
        /// is logged and returns false.
        /// </summary>
        public bool CheckForRunningService(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    return false; // Service is stopped
                }
                return true; // Service is running or in another state
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error checking for running service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
                return false; // If any other error, return false (assume service doesn't exist or isn't running)
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }

        /// <summary>
        /// Start throws InvalidOperationException if the service is already running or cannot be
        /// started. WaitForStatus throws a timeout exception when Running is not reached in time.
        /// Both are only logged. Example: timeoutSeconds 30 waits at most 30000 ms.
        /// </summary>
        public void StartService(string serviceName, int timeoutSeconds)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                int timeout = timeoutSeconds * 1000; // convert seconds to millisec
                TimeSpan tms = TimeSpan.FromMilliseconds(timeout);

                // Start the service
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, tms);
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error starting service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }

        /// <summary>
        /// Works like StartService: Stop throws if the service cannot be stopped, and failing to
        /// reach Stopped within the timeout is logged rather than thrown.
        /// </summary>
        public void StopService(string serviceName, int timeoutSeconds)
        {
            ServiceController sc = null;
            try
            {
                // Stop the service
                sc = new ServiceController(serviceName);
                int timeout = timeoutSeconds * 1000; // convert seconds to millisec
                TimeSpan tms = TimeSpan.FromMilliseconds(timeout);
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, tms);
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error stopping service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }

        /// <summary>
        /// Stops the service if needed, then gives the start whatever remains of one shared
        /// timeout. Example: timeoutSeconds 30 and a stop that takes 12000 ms leaves 30000 - 12000
        /// = 18000 ms for the start wait.
        /// </summary>
        public void RestartService(string serviceName, int timeoutSeconds)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                int timeoutMilliseconds = timeoutSeconds * 1000;
                // Subtracting two TickCount values still gives the right elapsed time if the
                // counter wraps between them, because the int difference wraps the same way.
                int ticksBeforeStop = Environment.TickCount;
                TimeSpan tms = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                if (sc.Status != ServiceControllerStatus.Stopped)
                    sc.Stop();                        // Stop the service
                // An already stopped service returns from this wait at once, so nearly all of its
                // timeout goes to the start.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, tms);
                int ticksAfterStop = Environment.TickCount;
                tms = TimeSpan.FromMilliseconds(timeoutMilliseconds - (ticksAfterStop - ticksBeforeStop));
                sc.Start();                      // Restart the service
                sc.WaitForStatus(ServiceControllerStatus.Running, tms);
            }
            catch (Exception ex)
            {
                WriteToWinLog("Error restarting service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }



        /// <summary>
        /// An empty log falls back to Application and an empty source to InstallUtils.Utilities. A
        /// missing source is registered first, which needs administrative rights. Every exception,
        /// including a refused registration, is discarded.
        /// </summary>
        public void WriteToWinLog(string sMessage, string sType, string sSource, string sLog)
        {
            try
            {
                if (string.IsNullOrEmpty(sLog))
                    sLog = "Application";

                if (string.IsNullOrEmpty(sSource))
                    sSource = "InstallUtils.Utilities";

                // A source stays tied to the log it was first registered with; WriteEntry by
                // source name writes there even if a later call passes another sLog.
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, sLog);

                if (!string.IsNullOrEmpty(sType))
                {
                    EventLogEntryType eletype;

                    // log msg type
                    switch (sType.ToLower())
                    {
                        case "info":
                            eletype = EventLogEntryType.Information;
                            break;
                        case "error":
                            eletype = EventLogEntryType.Error;
                            break;
                        case "warning":
                            eletype = EventLogEntryType.Warning;
                            break;
                        default:
                            eletype = EventLogEntryType.Information;
                            break;
                    }

                    EventLog.WriteEntry(sSource, sMessage, eletype, 234);
                }
                else
                {
                    // With no type given, the entry is written as Information with event ID 0.
                    EventLog.WriteEntry(sSource, sMessage);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the account the service runs under, read from WMI's Win32_Service, or "NA" when
        /// no service matches or the lookup fails. A null startname value makes ToString throw,
        /// which is logged and also returns "NA".
        /// </summary>
        public string GetServiceCreds(string serviceName)
        {
            string startName = "NA";

            try
            {
                // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
                // literal: a'b becomes a\'b. A null name becomes an empty string.
                string escapedName = (serviceName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                SelectQuery query = new SelectQuery(string.Format("select name, startname from Win32_Service where name = '{0}'", escapedName));

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject service in collection)
                    {
                        startName = service["startname"].ToString();
                    }
                }

                // Strips the local-machine prefix: .\svcacct becomes svcacct. Replace removes
                // every ".\" in the string, not only the leading one.
                if (startName.StartsWith(".\\"))
                {
                    startName = startName.Replace(".\\", "");
                }

                return startName;
            }
            catch(Exception ex)
            {
                WriteToWinLog("Error locating credentials for service " + serviceName + "! " + ex.Message, "Error", "MSI Installer", "");
                return startName;
            }
        }
        
        /// <summary>
        /// sValidGroups is a comma-separated list of local group names that defaults to
        /// Administrators. Names are not trimmed, so "Administrators, Users" looks for a group
        /// named " Users". The account is compared case-insensitively: with a backslash it is
        /// compared including its domain, without one by its bare name only. Any error, such as a
        /// group that does not exist, is logged and returns false, and the remaining groups are not
        /// checked.
        /// </summary>
        public bool VerifyUserAccountExistsInLocalGroup(string sUserAccount, string sValidGroups)
        {
            try
            {
                if (string.IsNullOrEmpty(sValidGroups))
                {
                    sValidGroups = "Administrators";
                }

                string[] arrValidGroups = sValidGroups.Split(',');

                // check against possible valid groups
                foreach (string groupName in arrValidGroups)
                {
                    // The WinNT provider path names a group on the local machine, '.' standing for
                    // the local computer.
                    using (DirectoryEntry group = new DirectoryEntry("WinNT://./" + groupName + ",group"))
                    {
                        // Invoking the ADSI Members method returns the member objects; each is
                        // wrapped in its own DirectoryEntry so its path can be read.
                        foreach (object member in (System.Collections.IEnumerable)group.Invoke("Members", null))
                        {
                            using (DirectoryEntry groupMember = new DirectoryEntry(member))
                            {
                                string path = groupMember.Path;
                                int index = path.IndexOf("//") + 1;

                                // Without a backslash the domain is skipped: the next slash from
                                // position 8 is at 12, so Substring(13) gives svc.
                                if (!sUserAccount.Contains("\\"))
                                { index = path.IndexOf('/', index + 1); }

                                string name = path.Substring(index + 1);
                                // path may contain a domain delimited by forward slash
                                if (name.Contains("/"))
                                    name = name.Replace("/", "\\");

                                if (name.ToLower() == sUserAccount.ToLower())
                                    return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch(Exception ex)
            {
                WriteToWinLog("Error verifying user " + sUserAccount + "! " + ex.Message, "Error", "MSI Installer", "");
                return false;
            }
        }

    }
}
