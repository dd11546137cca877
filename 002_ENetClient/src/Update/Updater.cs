/*
 * Checks an update server for a newer client version and installs it, and separately downloads and
 * installs the TKS-C setup. When the file based write filter is off, each install runs at once
 * through a generated batch file. When the filter is on, the install becomes a sequence of
 * reboots. The next step ("2", "3" for the client, "5", "6" for TKS-C) is kept in Configuration,
 * and CheckComplexUpdateSteps resumes it after each restart. The batch file ends this process and
 * any tks-communicator processes, runs the installer, restores files, deletes itself and starts
 * the executable again. The pending update version is also saved in Configuration, so HasUpdate on
 * the next start can compare it with the running assembly version and report whether the install
 * worked.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System;
using System.Threading;
using ENetClient.Environment;
using ENetClient.Logging;
using ENetClient.Monitor;
using ENetClient.Settings;
using ENetClient.Environment.Utils;
using System.Reflection;

namespace ENetClient.Update
{
    /// <summary>
    /// Checks for new updates of this client.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// InstallUpdate and InstallTKSC call this several times in one run, first DOWNLOADING,
        /// then INSTALLING, then possibly a final state, so a handler must accept a sequence of
        /// states rather than a single result.
        /// </summary>
        public delegate void OnState(UpdateState updateState);

        /// <summary>
        /// HasUpdate produces NO_UPDATE, UPDATE_FOUND, UPDATE_INSTALLED and UPDATE_FAILED; the
        /// install methods produce the progress states and the failure states.
        /// </summary>
        public enum UpdateState
        {
            NO_UPDATE,
            UPDATE_FOUND,
            UPDATE_INSTALLED,
            UPDATE_FAILED,
            UPDATE_FAILED_FBWF,
            DOWNLOADING,
            DOWNLOADING_FAILED,
            INSTALLING
        }

        /// <summary>
        /// Matched with Process.GetProcessesByName, which takes the process name without its ".exe"
        /// extension.
        /// </summary>
        private const String TKS_COMMUNICATOR_PROCESS_NAME = "tks-communicator";
        /// <summary>
        /// The {version} token is replaced by the version read from the server, so "1.4.0" requests
        /// "enet-client_setup_1.4.0.msi". The file is always saved locally under MSI_FILE_NAME.
        /// </summary>
        private const String MSI_FILE_NAME_TEMPLATE = "enet-client_setup_{version}.msi";

        /// <summary>
        /// The {time} token is replaced by DateTime.Now formatted with FORMAT_TIME, so each install
        /// run writes a separate log file.
        /// </summary>
        private const String UPDATE_LOG_FILE_NAME_TEMPLATE = "{time}_update.txt";
        private const String FORMAT_TIME = "yyyy-MM-dd-HH-mm-ss";
        /// <summary>
        /// Fixed local names let step 3 and the batch file find the installer after a restart
        /// without knowing the version; the batch file is recreated on every run.
        /// </summary>
        private const String MSI_FILE_NAME = "update.msi";
        private const String BAT_FILE_NAME = "update.bat";

        /// <summary>
        /// Downloaded from the update URL; GetUpdateVersion looks in it for a
        /// "current.version=&lt;version&gt;" line.
        /// </summary>
        private const String VERSION_FILE_NAME = "enet-client_setup3.config";

        /// <summary>
        /// The {ipaddress} token is replaced by the address passed to InstallTKSC.
        /// </summary>
        private const String TKSC_FILE_NAME_TEMPLATE = "http://{ipaddress}/tks/win/TKS-Communicator_setup.exe";
        private const String TKSC_FILE_NAME = "TKS-Communicator_setup.exe";
        private const String TKSC_INSTALL_LOG_FILE_NAME_TEMPLATE = "{time}_tksc_install.txt";

        /// <summary>
        /// Shared by every method here; check failures are logged at debug level, install failures
        /// at error level.
        /// </summary>
        private static Logger LOG = LoggerFactory.GetLogger("updater");

        /// <summary>
        /// Checks if an update is avaliable. <paramref name="callBack"/> gets called with the result.
        /// </summary>
        /// <param name="callBack">result callback</param>
        public static void HasUpdate(OnState callBack)
        {
            // Reports exactly one final state per call, through one of the three callback sites
            // below.
            LOG.LogInfo("Checking for update");
            try
            {
                // A non-null value means InstallUpdate started an install before the last restart,
                // so this is the first check after that attempt.
                String oldUpdateVersion = Configuration.GetInstance().GetUpdateVersion();

                // when the pending update version is still newer than the current version, show "UPDATE FAILED" message
                if (oldUpdateVersion != null)
                {
                    // Cleared before reporting so the outcome of an install attempt is reported
                    // only once.
                    Configuration.GetInstance().SetUpdateVersion(null);

                    if (IsNewerVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString(), oldUpdateVersion))
                    {
                        LOG.LogWarning("Update failed");
                        callBack(UpdateState.UPDATE_FAILED);
                    }
                    else
                    {
                        LOG.LogInfo("Update installed");
                        callBack(UpdateState.UPDATE_INSTALLED);
                    }
                    return;
                }

                // Only reached when no install attempt is pending; asks the server for a version
                // newer than the running one.
                String version = GetUpdateVersion();
                if (version != null)
                {
                    LOG.LogInfo("Update found, version: " + version);
                    callBack(UpdateState.UPDATE_FOUND);
                    return;
                }

                LOG.LogInfo("No update available");
            }
            catch (Exception e)
            {
                // GetUpdateVersion catches its own errors, so exceptions here come from the
                // configuration access or the version comparison. They fall through to NO_UPDATE.
                LOG.LogDebug("Can't check for update: " + e);
            }
            // Reached both when no update exists and after an exception; the earlier branches
            // return before this line, so the callback fires once.
            callBack(UpdateState.NO_UPDATE);
        }

        /// <summary>
        /// Gets the update version if there is any, null if not.
        /// </summary>
        public static String GetUpdateVersion()
        {
            try
            {
                // A null or empty URL turns update checking off entirely.
                String baseUrl = Configuration.GetInstance().GetUpdateURL();
                if (String.IsNullOrEmpty(baseUrl))
                {
                    return null;
                }

                var webClient = new WebClient();
                // A synchronous download, so the caller blocks until the server answers or the
                // request throws.
                var configFile = webClient.DownloadString(baseUrl + "/" + VERSION_FILE_NAME);
                // Splitting on both "\r\n" and "\n" accepts files with either line ending.
                var lines = configFile.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                // The variable is reused to hold the found version; if it stays null, no
                // "current.version" line was found.
                configFile = null;
                foreach (String line in lines)
                {
                    // A line must split into exactly two parts, and the key must match exactly
                    // without trimming. "current.version=1.4.0" yields "1.4.0", a line with a
                    // second "=" is skipped, and the first matching line wins.
                    string[] keyValue = line.Split(new string[] { "=" }, StringSplitOptions.None);
                    if (keyValue.Length == 2 && keyValue[0].Equals("current.version"))
                    {
                        configFile = keyValue[1];
                        break;
                    }
                }

                // Returns the server version only when it is strictly newer than the running
                // assembly version, so an equal or older server version yields null.
                if (configFile != null && IsNewerVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString(), configFile))
                {
                    return configFile;
                }
            }
            catch (Exception e)
            {
                // Network failures, a missing file and non-numeric version parts all end here and
                // produce null.
                LOG.LogDebug("Can't check for update: " + e);
            }
            return null;
        }

        /// <summary>
        /// Checks if version <paramref name="versionNewer"/> is newer than version <paramref name="versionBase"/>.
        /// The versions must be in the format "x.x.x".
        /// </summary>
        /// <param name="versionBase">the base version (smaller version)</param>
        /// <param name="versionNewer">the version to be checked (greater version)</param>
        public static bool IsNewerVersion(String versionBase, String versionNewer)
        {
            // Both strings are split on '.' and compared numerically from the left; the first part
            // that differs decides the result.
            String[] baseParts = versionBase.Split(new char[] { '.' });
            String[] newerParts = versionNewer.Split(new char[] { '.' });

            int bl = baseParts.Length;
            for (int i = 0, l = newerParts.Length; i < l && i < bl; i++)
            {
                // int.Parse throws on a non-numeric part; the callers catch this.
                int diff = int.Parse(newerParts[i]) - int.Parse(baseParts[i]);
                if (diff > 0)
                {
                    return true;
                }
                else if (diff < 0)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Installs the avaliable update. <paramref name="callBack"/> gets called with the result.
        /// </summary>
        /// <param name="callBack">result callback</param>
        public static void InstallUpdate(OnState callBack)
        {
            // check if we can install the update
            if (FileBasedWriteFilter.IsCurrentlyEnabled() && !HostManager.GetHost().IsAutoBoot())
            {
                // The filter is on but the host is not in autoboot, so the reboot sequence cannot
                // be used. The method gives up before anything is downloaded or stored.
                LOG.LogWarning("File based write filter can't be disabled automatically! Cancelling update...");
                callBack(UpdateState.UPDATE_FAILED_FBWF);
                return;
            }

            // find the newest update version or cancel the update
            String updateVersion = GetUpdateVersion();
            // The server is queried again instead of relying on an earlier HasUpdate result; null
            // here means the server is unreachable or no longer offers a newer version.
            if (updateVersion == null)
            {
                LOG.LogError("Update not found while trying to install it!");
                callBack(UpdateState.UPDATE_FAILED);
                return;
            }
            // Stored before downloading so that HasUpdate after a restart and step 2 of the reboot
            // sequence can read it. Every failure path below clears it again.
            Configuration.GetInstance().SetUpdateVersion(updateVersion);

            // download msi-file
            {
                // The caller sees DOWNLOADING, then INSTALLING, and UPDATE_FAILED only if
                // installing throws. A successful start gets no final callback because the batch
                // file ends this process.
                callBack(UpdateState.DOWNLOADING);
                LOG.LogInfo("Downloading update...");

                // The server-side name carries the version; the local copy uses the fixed name.
                String msiFile = MSI_FILE_NAME_TEMPLATE.Replace("{version}", updateVersion);

                try
                {
                    String updateFileURL = Configuration.GetInstance().GetUpdateURL() + "/" + msiFile;
                    // Stored in the data path under MSI_FILE_NAME; step 3 and the batch file
                    // delete it from there.
                    String updateFilePath = Path.Combine(Configuration.GetInstance().GetDataPath(), MSI_FILE_NAME);
                    // The target path is registered with the write filter before the file is
                    // written.
                    FileBasedWriteFilter.AddExclusion(updateFilePath);

                    var webClient = new WebClient();
                    webClient.DownloadFile(updateFileURL, updateFilePath);
                }
                catch (Exception e)
                {
                    LOG.LogError("Downloading update failed: " + e);
                    // Cleared so the next HasUpdate does not report UPDATE_FAILED for an install
                    // that never started.
                    Configuration.GetInstance().SetUpdateVersion(null);
                    callBack(UpdateState.DOWNLOADING_FAILED);
                    return;
                }
            }

            // install msi-file
            {
                // INSTALLING is reported before the install path is chosen, so the caller sees it
                // on both paths.
                callBack(UpdateState.INSTALLING);
                LOG.LogInfo("Installing update...");

                try
                {
                    // The earlier check guarantees the host is in autoboot whenever the filter is
                    // on here. That case starts the reboot sequence at step 1; otherwise the batch
                    // file install runs at once.
                    if (FileBasedWriteFilter.IsCurrentlyEnabled())
                    {
                        PerformComplexUpdateStep1();
                    }
                    else
                    {
                        PerformSimpleUpdate(updateVersion);
                    }
                }
                catch (Exception e)
                {
                    LOG.LogError("Installing update failed: " + e);
                    // Either step 1 could not turn the filter off or the batch file could not be
                    // started; clearing the version keeps the next start from reporting a failed
                    // install.
                    Configuration.GetInstance().SetUpdateVersion(null);
                    callBack(UpdateState.UPDATE_FAILED);
                }
            }
        }

        /// <summary>
        /// This method has to be called after application initialized and with empty working directory
        /// to perform the complex update.
        /// </summary>
        public static void CheckComplexUpdateSteps()
        {
            // The step survives restarts in Configuration; null means no reboot sequence is
            // pending.
            String updateStep = Configuration.GetInstance().GetUpdateStep();
            if (updateStep == null)
            {
                return;
            }

            // Only steps "2", "3", "5" and "6" resume after a restart; steps 1 and 4 run inside
            // the install call itself. Any other value is ignored and left stored.
            switch (updateStep)
            {
                case "2":
                    PerformComplexUpdateStep2();
                    break;

                case "3":
                    PerformComplexUpdateStep3();
                    break;

                case "5":
                    PerformComplexUpdateStep5();
                    break;

                case "6":
                    PerformComplexUpdateStep6();
                    break;
            }
        }

        /// <summary>
        /// Runs inside InstallUpdate; an exception thrown here is turned into UPDATE_FAILED there.
        /// </summary>
        private static void PerformComplexUpdateStep1()
        {
            // step 1:
            // disable file based write filter
            // step 1 will restart the system automatically a second time
            {
                LOG.LogInfo("Disabling file based write filter...");
                // Requests the change, then checks whether it took effect for the next session
                // before restarting.
                FileBasedWriteFilter.SetEnabled(false);

                // If the filter would still be on after the restart, the method throws before any
                // step is stored, so no reboot sequence is left pending.
                if (FileBasedWriteFilter.IsEnabledInNextSession())
                {
                    // disabling file based write filter not successful
                    // invalid state and exceprion is thrown
                    throw new Exception("Can't disable file based write filter!");
                }

                // prepare for 2nd step
                Configuration.GetInstance().SetUpdateStep("2");

                // The step "2" stored above is what makes CheckComplexUpdateSteps continue with
                // the install after this restart.
                try
                {
                    HostManager.GetHost().RestartSystem(true);
                }
                catch (Exception e)
                {
                    // error while restarting system
                    // restart the application to perform 3rd step in the application
                    LOG.LogError("Installing update failed on step 1 while restarting system: " + e);
                    // The restart failed, so cleanup runs at once. The installer never ran and the
                    // pending version stays stored, so the next HasUpdate reports UPDATE_FAILED.
                    PerformComplexUpdateStep3();
                }
            }
        }

        /// <summary>
        /// This method has to be called after application initialized and with empty working directory
        /// to perform the complex update step 2.
        /// </summary>
        public static void PerformComplexUpdateStep2()
        {
            // step 2:
            // remove autoboot
            // install update
            // restore autoboot
            // enable file based write filter
            // step 2 will restart the system automatically a third time
            {
                // prepare for 3rd step
                Configuration.GetInstance().SetUpdateStep("3");

                // Step "3" is stored first, so if this process is ended during the install, the
                // next start still runs the cleanup. The version comes from InstallUpdate before
                // the first restart.
                String updateVersion = Configuration.GetInstance().GetUpdateVersion();

                // Without a stored version nothing is installed, and the method goes straight to
                // the cleanup.
                if (updateVersion == null)
                {
                    LOG.LogError("Performing update failed on step 2: No update version set!");
                }
                else
                {
                    try
                    {
                        // Starts the batch file and returns; the batch file then ends this
                        // process. The sleep and the step 3 call below only run if it has not been
                        // ended.
                        PerformSimpleUpdate(updateVersion);

                        // performsimpleupdate should restart application,
                        // if not, restart application manually after a timeout
                        Thread.Sleep(10000);

                        // this line should not be reached if msi successfully finished
                        LOG.LogError("Performing update failed on step 2 with timeout");
                    }
                    catch (Exception e)
                    {
                        // The stored step is already "3", so the cleanup still runs, now or on the
                        // next start.
                        LOG.LogError("Performing update failed on step 2: " + e);
                    }
                }

                // perform to 3rd step
                PerformComplexUpdateStep3();
            }
        }

        /// <summary>
        /// This method has to be called after application initialized and with empty working directory
        /// to perform the complex update step 3.
        /// </summary>
        public static void PerformComplexUpdateStep3()
        {
            // step 3:
            // remove msi-file
            // enable file based write filte
            // restore autoboot
            // restart system
            // if enabling the file based write filter fails, only autoboot is restored
            {
                // last step - nothing special to do
                Configuration.GetInstance().SetUpdateStep(null);

                // remove msi-file
                try
                {
                    // File.Delete does not throw for a missing file, so the empty catch only
                    // covers locked or inaccessible files. Leftovers are ignored.
                    File.Delete(Path.Combine(Configuration.GetInstance().GetDataPath(), MSI_FILE_NAME));
                }
                catch (Exception)
                {
                }

                // enable file based write filter again and restore autoboot
                LOG.LogInfo("Enabling file based write filter...");
                // Re-enabling is checked through the next-session state, as in step 1.
                FileBasedWriteFilter.SetEnabled(true);

                // Initialize is called before autoboot is applied. The result of Initialize and
                // CanAutoBoot both gate whether autoboot is restored.
                AbstractHost host = HostManager.GetHost();
                // Only this branch restarts the system. If re-enabling fails, autoboot is restored
                // but the machine keeps running with the filter off.
                if (FileBasedWriteFilter.IsEnabledInNextSession())
                {
                    // if file based write filter is enabled in next session, autoboot has also to be enabled

                    if (host.Initialize() && Configuration.GetInstance().CanAutoBoot())
                    {
                        // Autoboot is restored before the restart so that the system starts in
                        // autoboot again.
                        host.ApplyAutoBoot(true, false);
                    }

                    // The 10 second sleep after the restart request keeps this method from
                    // returning to its caller right away.
                    host.RestartSystem(true);
                    Thread.Sleep(10000);
                }
                else
                {
                    // enabling file based write filter failed - log it and restore autoboot
                    LOG.LogError("Can't enable file based write filter!");
                    // The filter could not be turned back on; autoboot is still restored when
                    // allowed, and no restart is requested.
                    if (host.Initialize() && Configuration.GetInstance().CanAutoBoot())
                    {
                        host.ApplyAutoBoot(true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a batch file that does the install outside this process, starts it and returns.
        /// The caller must expect this process to be ended by the script.
        /// </summary>
        private static void PerformSimpleUpdate(String updateVersion)
        {
            // prepare paths
            String logFile = Path.Combine(
                Configuration.GetInstance().GetLogPath(),
                UPDATE_LOG_FILE_NAME_TEMPLATE.Replace("{time}", DateTime.Now.ToString(FORMAT_TIME))
                );
            // Same fixed paths that InstallUpdate downloads to and that step 3 deletes.
            String msiFile = Path.Combine(Configuration.GetInstance().GetDataPath(), MSI_FILE_NAME);
            String batFile = Path.Combine(Configuration.GetInstance().GetDataPath(), BAT_FILE_NAME);
            // The configuration is moved to the backup data path for the duration of the install
            // and moved back afterwards.
            String backupConfigFile = Path.Combine(Configuration.GetInstance().GetBackupDataPath(), Configuration.CONFIG_XML_FILE_NAME);
            String currentConfigFile;
            {
                // get current config path
                currentConfigFile = Path.Combine(Configuration.GetInstance().GetDataPath(), Configuration.CONFIG_XML_FILE_NAME);
            }
            // The cookie path's last segment is used as the name inside the backup directory and
            // again to work out its parent directory below.
            String currentCookieFile = Configuration.GetInstance().GetBrowserCookiePath();
            String cookieFilename = Path.GetFileName(currentCookieFile);
            String backupCookieFile = Path.Combine(Configuration.GetInstance().GetBackupDataPath(), cookieFilename);

            // remove autoboot
            if (Configuration.GetInstance().CanAutoBoot() && HostManager.GetHost().RemoveAutoBoot(false))
            {
                // The restart flag is only changed when autoboot was allowed and removing it
                // succeeded.
                Configuration.GetInstance().SetRestartAfterApplyingAutoBoot(false);
            }

            // create bat-file
            LOG.LogInfo("Creating update bat-file...");
            // File.CreateText overwrites an earlier batch file. The "((" opens an inner block,
            // closed by "echo.)" before the restart line, inside an outer block closed by the
            // final ")". cmd reads a parenthesized block whole before running it, so the script
            // can delete itself and still reach the restart line.
            StreamWriter batWriter = File.CreateText(batFile);
            batWriter.WriteLine("((echo ### update information ###");
            batWriter.WriteLine("echo current version:           " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            batWriter.WriteLine("echo update version:            " + updateVersion);
            // These echo lines only write context into the install log; the process ids that
            // matter are written into the -taskkill commands.
            batWriter.WriteLine("echo current process id:        " + Process.GetCurrentProcess().Id);
            batWriter.WriteLine("echo executable path:           \"" + System.Windows.Forms.Application.ExecutablePath + "\"");
            batWriter.WriteLine("echo current directory:         \"" + Directory.GetCurrentDirectory() + "\"");
            batWriter.WriteLine("echo data path:                 \"" + Configuration.GetInstance().GetDataPath() + "\"");
            batWriter.WriteLine("echo backup path:               \"" + Configuration.GetInstance().GetBackupDataPath() + "\"");
            batWriter.WriteLine("echo msi path:                  \"" + msiFile + "\"");
            batWriter.WriteLine("echo bat path:                  \"" + batFile + "\"");
            batWriter.WriteLine("echo log path:                  \"" + logFile + "\"");
            batWriter.WriteLine("echo configuration path:        \"" + currentConfigFile + "\"");
            batWriter.WriteLine("echo backup configuration path: \"" + backupConfigFile + "\"");
            batWriter.WriteLine("echo cookies path:              \"" + currentCookieFile + "\"");
            batWriter.WriteLine("echo backup cookies path:       \"" + backupCookieFile + "\"");

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### kill application ###");
            // This executable is called with -taskkill and the current process id to end this
            // instance before the installer replaces its files.
            String line = "\"" + System.Windows.Forms.Application.ExecutablePath + "\" -taskkill " + Process.GetCurrentProcess().Id;
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            // Only tks-communicator processes running while the script is written are listed;
            // their ids are fixed into the script.
            Process[] tks = Process.GetProcessesByName(TKS_COMMUNICATOR_PROCESS_NAME);
            if (tks.Length > 0)
            {
                batWriter.WriteLine("echo ### kill tks-communicator ###");
                foreach (Process tksp in tks)
                {
                    line = "\"" + System.Windows.Forms.Application.ExecutablePath + "\" -taskkill " + tksp.Id;
                    batWriter.WriteLine("echo ~ " + line);
                    batWriter.WriteLine(line);
                }
                batWriter.WriteLine("echo.");
            }

            batWriter.WriteLine("echo ### backup configuration ###");
            // The configuration is moved aside so the installer cannot replace it; "/y" overwrites
            // an older backup without asking.
            line = "move /y \"" + currentConfigFile + "\" \"" + backupConfigFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### backup cookies ###");
            // The cookie path is moved into the backup directory and keeps its name, so it ends up
            // at backupCookieFile.
            line = "move /y \"" + currentCookieFile + "\" \"" + Configuration.GetInstance().GetBackupDataPath() + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### install update ###");
            // "start /wait" makes the script wait for msiexec before restoring files. INSTALLDIR
            // is the current working directory, so the update installs into the directory this
            // process runs from.
            line = "start /wait msiexec /i \"" + msiFile + "\" /quiet /qb /promptrestart "
                + "LicenseAcceptedOverwritten=\"1\" "
                + "INSTALLDESKTOPSHORTCUT=1 "
                + "INSTALLSTARTMENUSHORTCUT=1 "
                + "WIXUI_EXITDIALOGOPTIONALCHECKBOX=1 "
                + "INSTALLDIR=\"" + Directory.GetCurrentDirectory() + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### restore configuration ###");
            // Restores the configuration over whatever the installer left, undoing the earlier
            // move.
            line = "move /y \"" + backupConfigFile + "\" \"" + currentConfigFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### restore cookies ###");
            // Clears whatever the installer put at the cookie path so the backup can be moved
            // back. rmdir is used, so this step expects a directory there.
            line = "if exist \"" + currentCookieFile + "\" rmdir /s /q \"" + currentCookieFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);
            // The destination is the parent of the cookie path: the file name and one separator
            // are cut off. For "C:\data\Cookies" with name "Cookies", 15-7-1=7 gives "C:\data".
            line = "move /y \"" + backupCookieFile + "\" \"" + currentCookieFile.Substring(0, currentCookieFile.Length - cookieFilename.Length - 1) + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### delete msi-file ###");
            // Deleting the installer here means step 3's delete usually finds nothing.
            line = "del /f/q \"" + msiFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### delete bat-file ###");
            line = "del /f/q \"" + batFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            // With a positive log memory setting, all output of the inner block, errors included,
            // goes to logFile; otherwise it goes to the hidden console and is lost.
            if (Configuration.GetInstance().GetLogMaxMemory() > 0)
            {
                batWriter.WriteLine("echo.) > \"" + logFile + "\" 2>&1");
            }
            else
            {
                batWriter.WriteLine("echo.)");
            }

            batWriter.WriteLine("echo ### restart application ###");
            // Outside the redirected block, so the restart line runs after the script has deleted
            // itself, still as part of the outer block.
            batWriter.WriteLine("\"" + System.Windows.Forms.Application.ExecutablePath + "\")");
            // Flushed and closed before the script is started, so cmd reads the complete file.
            batWriter.Flush();
            batWriter.Close();

            try
            {
                // Monitoring is stopped before the script ends this process. If starting the
                // script fails, it is restarted and the exception is passed on, so the caller
                // reports UPDATE_FAILED.
                MonitorProcess.StopMonitoring();

                // run bat-file and close this application to let the bat-file do the work
                LOG.LogInfo("Executing bat-file...");

                // With UseShellExecute false, CreateNoWindow takes effect and the script runs
                // without a console window.
                ProcessStartInfo psi = new ProcessStartInfo(batFile);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch (Exception)
            {
                MonitorProcess.StartMonitoringClient();
                throw;
            }
        }

        /// <summary>
        /// Downloads the installation file of TKS-Communicator and installs it.
        /// ipAddress is used for downloading the file from the TKS-S.
        /// Can also perform reboots and automatically checks if it's neccessary.
        /// </summary>
        /// <param name="ipAddress">the ip address to connect the tks service</param>
        /// <param name="callBack">result callback</param>
        public static void InstallTKSC(String ipAddress, OnState callBack)
        {
            // Same precheck as InstallUpdate: with the filter on and no autoboot, nothing is
            // downloaded.
            if (FileBasedWriteFilter.IsCurrentlyEnabled() && !HostManager.GetHost().IsAutoBoot())
            {
                LOG.LogWarning("File based write filter can't be disabled automatically! Cancelling installing TKS-C...");
                callBack(UpdateState.UPDATE_FAILED_FBWF);
                return;
            }

            // download exe-file
            {
                callBack(UpdateState.DOWNLOADING);
                LOG.LogInfo("Downloading TKS-C...");

                try
                {
                    // The setup is fetched from the address passed in, not from the update URL; no
                    // version is stored for this install.
                    String updateFileURL = TKSC_FILE_NAME_TEMPLATE.Replace("{ipaddress}", ipAddress);
                    // Fixed local name that PerformSimpleInstallTKSC, the batch file and step 6
                    // all delete.
                    String updateFilePath = Path.Combine(Configuration.GetInstance().GetDataPath(), TKSC_FILE_NAME);
                    FileBasedWriteFilter.AddExclusion(updateFilePath);

                    var webClient = new WebClient();
                    webClient.DownloadFile(updateFileURL, updateFilePath);
                }
                catch (Exception e)
                {
                    LOG.LogError("Downloading TKS-C failed: " + e);
                    // Unlike InstallUpdate, no stored version needs clearing because none was set.
                    callBack(UpdateState.DOWNLOADING_FAILED);
                    return;
                }
            }

            // install exe-file
            {
                callBack(UpdateState.INSTALLING);
                LOG.LogInfo("Installing TKS-C...");

                try
                {
                    // The filter being on leads to the reboot sequence starting at step 4;
                    // otherwise the setup runs here and is waited for.
                    if (FileBasedWriteFilter.IsCurrentlyEnabled())
                    {
                        PerformComplexUpdateStep4();
                    }
                    else
                    {
                        // Blocks until the setup exits; UPDATE_INSTALLED is only reported when it
                        // returns without throwing.
                        PerformSimpleInstallTKSC();

                        // inform the user that TKS-C has been updated
                        callBack(UpdateState.UPDATE_INSTALLED);
                    }
                }
                catch (Exception e)
                {
                    // Covers a setup that could not be started and a failure to turn the filter
                    // off in step 4.
                    LOG.LogError("Installing TKS-C failed: " + e);
                    callBack(UpdateState.UPDATE_FAILED);
                }
            }
        }

        /// <summary>
        /// Mirrors step 1 for the TKS-C setup, storing step "5" before the restart.
        /// </summary>
        private static void PerformComplexUpdateStep4()
        {
            // step 4:
            // disable file based write filter
            // step 5 will restart the system automatically a second time
            {
                LOG.LogInfo("Disabling file based write filter...");
                // If the filter would still be on in the next session, the method throws before
                // any step is stored.
                FileBasedWriteFilter.SetEnabled(false);

                if (FileBasedWriteFilter.IsEnabledInNextSession())
                {
                    // disabling file based write filter not successful
                    // invalid state and exceprion is thrown
                    throw new Exception("Can't disable file based write filter!");
                }

                // prepare for 5th step
                Configuration.GetInstance().SetUpdateStep("5");

                try
                {
                    // The stored step "5" makes CheckComplexUpdateSteps run the setup after this
                    // restart.
                    HostManager.GetHost().RestartSystem(true);
                }
                catch (Exception e)
                {
                    // error while restarting system
                    // restart the application to perform 6th step in the application
                    LOG.LogError("Installing TKS-C failed on step 1 while restarting system: " + e);
                    // The restart failed, so cleanup runs at once and the setup is never run.
                    PerformComplexUpdateStep6();
                }
            }
        }

        /// <summary>
        /// This method has to be called after application initialized and with empty working directory
        /// to perform the complex update step 5.
        /// </summary>
        public static void PerformComplexUpdateStep5()
        {
            // step 5:
            // remove autoboot
            // install TKS-C
            // restore autoboot
            // enable file based write filter
            // step 6 will restart the system automatically a sixth time
            {
                // prepare for 6th step
                Configuration.GetInstance().SetUpdateStep("6");

                // Step "6" is already stored, so if the batch file ends this process, the next
                // start runs the TKS-C cleanup.
                try
                {
                    // Starts the batch file and returns; the sleep and step 6 below only run if
                    // this process has not been ended.
                    PerformComplexInstallTKSC();

                    // performcomplexinstalltksc should restart application,
                    // if not, restart application manually after a timeout
                    Thread.Sleep(10000);

                    // this line should not be reached if msi successfully finished
                    LOG.LogError("Performing install TKS-C failed on step 2 with timeout");
                }
                catch (Exception e)
                {
                    // Cleanup still follows, because step "6" is already stored.
                    LOG.LogError("Performing install TKS-C failed on step 2: " + e);
                }

                // perform to 6th step
                PerformComplexUpdateStep6();
            }
        }

        /// <summary>
        /// This method has to be called after application initialized and with empty working directory
        /// to perform the complex update step 6.
        /// </summary>
        public static void PerformComplexUpdateStep6()
        {
            // step 6:
            // remove exe-file
            // enable file based write filte
            // restore autoboot
            // restart system
            // if enabling the file based write filter fails, only autoboot is restored
            {
                // last step - nothing special to do
                Configuration.GetInstance().SetUpdateStep(null);

                // remove exe-file
                try
                {
                    // File.Delete does not throw for a missing file; a locked setup file is left
                    // behind silently.
                    File.Delete(Path.Combine(Configuration.GetInstance().GetDataPath(), TKSC_FILE_NAME));
                }
                catch (Exception)
                {
                }

                // enable file based write filter again and restore autoboot
                LOG.LogInfo("Enabling file based write filter...");
                // Same re-enable check as step 3.
                FileBasedWriteFilter.SetEnabled(true);

                // Initialize and CanAutoBoot gate whether autoboot is restored, in both branches
                // below.
                AbstractHost host = HostManager.GetHost();
                // Only this branch restarts the system; otherwise the machine keeps running with
                // the filter off.
                if (FileBasedWriteFilter.IsEnabledInNextSession())
                {
                    // if file based write filter is enabled in next session, autoboot has also to be enabled

                    if (host.Initialize() && Configuration.GetInstance().CanAutoBoot())
                    {
                        // Autoboot is restored before the restart so that the system comes back up
                        // in autoboot.
                        host.ApplyAutoBoot(true, false);
                    }

                    // A 10 second pause follows the restart request before the method returns.
                    host.RestartSystem(true);
                    Thread.Sleep(10000);
                }
                else
                {
                    // enabling file based write filter failed - log it and restore autoboot
                    LOG.LogError("Can't enable file based write filter!");
                    // The filter stayed off; autoboot is still restored when allowed, and no
                    // restart follows.
                    if (host.Initialize() && Configuration.GetInstance().CanAutoBoot())
                    {
                        host.ApplyAutoBoot(true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the TKS-C setup in place while this process stays alive, hiding the main form for
        /// as long as the setup runs.
        /// </summary>
        private static void PerformSimpleInstallTKSC()
        {
            // prepare paths
            String tkscFile = Path.Combine(Configuration.GetInstance().GetDataPath(), TKSC_FILE_NAME);

            // hide this application
            LOG.LogInfo("Hidding SELSATIA eNet Client...");
            // Invoke runs Hide on the form's own UI thread, as WinForms controls require.
            var mainForm = MainForm.GetInstance();
            mainForm.Invoke(new MainForm.ShowHideReal(mainForm.Hide));

            // start tks-c setup as process
            LOG.LogInfo("Starting setup: " + tkscFile);
            Exception setupError = null;
            try
            {
                // Blocks the calling thread until the setup process exits.
                Process process = Process.Start(tkscFile);
                process.WaitForExit();
                process.Close();
            }
            catch (Exception e)
            {
                // The error is kept and rethrown after cleanup, so the setup file is deleted and
                // the form is shown again even when starting the setup fails.
                setupError = e;
            }

            // delete tks-c setup
            try
            {
                // Deleted whether or not the setup succeeded; delete errors are ignored.
                File.Delete(tkscFile);
            }
            catch (Exception)
            {
            }

            // setup exited, show this application again
            LOG.LogInfo("Setup exited, showing SELSATIA eNet Client...");
            // Runs on both outcomes before the stored error is rethrown.
            mainForm.Invoke(new MainForm.ShowHideReal(mainForm.Show));
            // A setup that could not be run is reported to the caller as a failed install.
            if (setupError != null) throw setupError;
        }

        /// <summary>
        /// Builds a batch file like PerformSimpleUpdate but only runs the TKS-C setup. It keeps no
        /// configuration or cookie backup and uses a separate log name.
        /// </summary>
        private static void PerformComplexInstallTKSC()
        {
            // prepare paths
            String logFile = Path.Combine(
                Configuration.GetInstance().GetLogPath(),
                TKSC_INSTALL_LOG_FILE_NAME_TEMPLATE.Replace("{time}", DateTime.Now.ToString(FORMAT_TIME))
                );
            // Same path InstallTKSC downloaded to; the script and step 6 both delete it.
            String tkscFile = Path.Combine(Configuration.GetInstance().GetDataPath(), TKSC_FILE_NAME);
            String batFile = Path.Combine(Configuration.GetInstance().GetDataPath(), BAT_FILE_NAME);

            // create bat-file
            LOG.LogInfo("Creating TKS-C install bat-file...");
            // Shares BAT_FILE_NAME with the client update script and overwrites it; the same block
            // layout lets the script delete itself and still restart the executable.
            StreamWriter batWriter = File.CreateText(batFile);
            batWriter.WriteLine("((echo ### TKS-C installation information ###");
            batWriter.WriteLine("echo control 9 client version:  " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            batWriter.WriteLine("echo current process id:        " + Process.GetCurrentProcess().Id);
            batWriter.WriteLine("echo executable path:           \"" + System.Windows.Forms.Application.ExecutablePath + "\"");
            batWriter.WriteLine("echo current directory:         \"" + Directory.GetCurrentDirectory() + "\"");
            batWriter.WriteLine("echo data path:                 \"" + Configuration.GetInstance().GetDataPath() + "\"");
            batWriter.WriteLine("echo TKS-C setup path:          \"" + tkscFile + "\"");
            batWriter.WriteLine("echo bat path:                  \"" + batFile + "\"");
            batWriter.WriteLine("echo log path:                  \"" + logFile + "\"");

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### kill application ###");
            // Ends this instance through -taskkill before the setup runs.
            String line = "\"" + System.Windows.Forms.Application.ExecutablePath + "\" -taskkill " + Process.GetCurrentProcess().Id;
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            // Process ids are fixed when the script is written; tks-communicator processes started
            // later are not ended.
            Process[] tks = Process.GetProcessesByName(TKS_COMMUNICATOR_PROCESS_NAME);
            if (tks.Length > 0)
            {
                batWriter.WriteLine("echo ### kill tks-communicator(s) ###");
                foreach (Process tksp in tks)
                {
                    line = "\"" + System.Windows.Forms.Application.ExecutablePath + "\" -taskkill " + tksp.Id;
                    batWriter.WriteLine("echo ~ " + line);
                    batWriter.WriteLine(line);
                }
                batWriter.WriteLine("echo.");
            }

            batWriter.WriteLine("echo ### install TKS-C ###");
            // The setup is run by its quoted path with no arguments.
            line = "\"" + tkscFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### delete TKS-C setup-file ###");
            // Removes the setup after it returns, alongside the step 6 delete.
            line = "del /f/q \"" + tkscFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            batWriter.WriteLine("echo.");
            batWriter.WriteLine("echo ### delete bat-file ###");
            line = "del /f/q \"" + batFile + "\"";
            batWriter.WriteLine("echo ~ " + line);
            batWriter.WriteLine(line);

            // Output is redirected to logFile only when the log memory setting is positive.
            if (Configuration.GetInstance().GetLogMaxMemory() > 0)
            {
                batWriter.WriteLine("echo.) > \"" + logFile + "\" 2>&1");
            }
            else
            {
                batWriter.WriteLine("echo.)");
            }

            batWriter.WriteLine("echo ### restart application ###");
            // Outside the redirected block, so it runs after the script has deleted itself.
            batWriter.WriteLine("\"" + System.Windows.Forms.Application.ExecutablePath + "\")");
            // Closed before starting, so cmd reads the complete file.
            batWriter.Flush();
            batWriter.Close();

            try
            {
                // Monitoring stops before the script ends this process; if starting fails,
                // monitoring resumes and the error reaches step 5's catch.
                MonitorProcess.StopMonitoring();

                // run bat-file and close this application to let the bat-file do the work
                LOG.LogInfo("Executing bat-file...");

                // Runs hidden, as in PerformSimpleUpdate.
                ProcessStartInfo psi = new ProcessStartInfo(batFile);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch (Exception)
            {
                MonitorProcess.StartMonitoringClient();
                throw;
            }
        }
    }
}
