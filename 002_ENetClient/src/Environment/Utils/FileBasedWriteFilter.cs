using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ENetClient.Logging;
using ENetClient.Settings;

namespace ENetClient.Environment.Utils
{
    /// <summary>
    /// Represents the file based write filter (FBWF).
    /// 
    /// https://technet.microsoft.com/de-de/library/dn369419(v=ws.11).aspx
    /// </summary>
    public static class FileBasedWriteFilter
    {
        private static Logger LOG = LoggerFactory.GetLogger("environment.fbwf");

        [DllImport("fbwflib.dll")]
        static extern uint FbwfEnableFilter();

        [DllImport("fbwflib.dll")]
        static extern uint FbwfDisableFilter();

        [DllImport("fbwflib.dll")]
        static extern uint FbwfIsFilterEnabled(
            [In] ref uint currentSession,
            [In] ref uint nextSession);

        [DllImport("fbwflib.dll")]
        static extern uint FbwfCommitFile(
            [MarshalAs(UnmanagedType.LPWStr)] string volume,
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport("fbwflib.dll")]
        static extern uint FbwfAddExclusion(
            [MarshalAs(UnmanagedType.LPWStr)] string volume,
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Commits a file or directory to FBWF (i.e. writes files or directories to VHD).
        /// </summary>
        /// <param name="path">The file path or directory path</param>
        public static void Commit(string path)
        {
            // When the filter is off in the current session, writes already reach the disk and
            // there is nothing to commit. A failed status query also returns here, because
            // IsCurrentlyEnabled reports false on error.
            if (!IsCurrentlyEnabled())
            {
                return;
            }

            // guard: check for existing file or directory
            path = Path.GetFullPath(path);
            bool dirExists = Directory.Exists(path);
            bool fileExists = File.Exists(path);
            // A path that exists neither as a file nor as a directory is skipped without logging.
            if (!dirExists && !fileExists)
            {
                return;
            }

            // load volume path and path to commit with respect to volume
            try
            {
                // The API takes the volume and the volume-relative path separately. For example,
                // "C:\data\a.txt" becomes volume "C:" and path "\data\a.txt".
                string volume = Path.GetPathRoot(path);
                // Drops the trailing backslash of the root so the remaining path keeps its leading
                // separator.
                while (volume.EndsWith(@"\"))
                {
                    volume = volume.Substring(0, volume.Length - 1);
                }
                // This must come after the trimming; cutting by the trimmed length leaves the
                // backslash on the path.
                path = path.Substring(volume.Length);

                // commit either whole directory or only file
                if (fileExists)
                {
                    uint result = FbwfCommitFile(volume, path);
                    if (result != 0)
                    {
                        LOG.LogError("Committing file failed: " + volume + path);
                    }
                }
                else
                {
                    IList<string> problematicFiles = new List<string>();
                    // A directory is committed file by file. Failures are collected so that one
                    // bad file does not stop the rest.
                    CommitRecursivelly(volume, path, problematicFiles);
                    if (problematicFiles.Count > 0)
                    {
                        foreach (string problematicFile in problematicFiles)
                        {
                            // Failures on ".log" files are not reported; only other files are
                            // logged.
                            if (!problematicFile.EndsWith(".log"))
                            {
                                LOG.LogError("Committing file failed: " + problematicFile);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Ignore exceptions because at least on CCU3 the check if fbwf is enabled does not work properly so we get an exception if fbwf is disabled OR we do not have admin privileges...
            }
        }

        /// <summary>
        /// Walks the tree depth-first and commits every file. Joining volume and path gives the
        /// full path back, and cutting volumeLength from each result gives a volume-relative path
        /// again. Enumeration errors propagate up to the catch in Commit.
        /// </summary>
        private static void CommitRecursivelly(string volume, string path, IList<string> problematicFiles)
        {
            string actualPath = volume + path;
            int volumeLength = volume.Length;

            // commit files
            foreach (string file in Directory.GetFiles(actualPath))
            {
                uint result = FbwfCommitFile(volume, file.Substring(volumeLength));
                if (result != 0)
                {
                    problematicFiles.Add(file);
                }
            }
            // commit sub directories
            foreach (string subPath in Directory.GetDirectories(actualPath))
            {
                CommitRecursivelly(volume, subPath.Substring(volumeLength), problematicFiles);
            }
        }

        /// <summary>
        /// Adds file or directory to write filter's list of excluded files and folders
        /// </summary>
        /// <param name="path">The file path or directory path</param>
        public static void AddExclusion(string path)
        {
            // Unlike Commit, the path is not made absolute first. A relative path has an empty
            // root, so the volume is "" and the path is unchanged.
            try
            {
                // load volume path and path listed in exclude list
                string volume = Path.GetPathRoot(path);
                while (volume.EndsWith(@"\"))
                {
                    volume = volume.Substring(0, volume.Length - 1);
                }
                path = path.Substring(volume.Length);

                // add file or directory to exclusion list
                uint result = FbwfAddExclusion(volume, path);
                if (result != 0)
                {
                    // A failed exclusion is only logged at info level, and the caller carries on.
                    LOG.LogInfo("Excluding path problematic: " + volume + path);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns whether FBWF is enabled.
        /// </summary>
        /// <returns>The status</returns>
        public static bool IsCurrentlyEnabled()
        {
            try
            {
                uint currentSession = 0;
                uint nextSession = 0;
                // A status of 0 means the query succeeded. Any other status, or an exception from
                // loading the library, makes this return false.
                uint result = FbwfIsFilterEnabled(ref currentSession, ref nextSession);
                if (result == 0)
                {
                    return currentSession != 0;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns whether FBWF will be enabled in next session.
        /// </summary>
        /// <returns></returns>
        public static bool IsEnabledInNextSession()
        {
            try
            {
                uint currentSession = 0;
                uint nextSession = 0;
                uint result = FbwfIsFilterEnabled(ref currentSession, ref nextSession);
                if (result == 0)
                {
                    return nextSession != 0;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Sets whether FBWF is enabled.
        /// </summary>
        /// <param name="enabled">True to enable; otherwise disable</param>
        public static void SetEnabled(bool enabled)
        {
            try
            {
                // The log messages show the change applies to the next session, not the running
                // one.
                uint result = enabled ? FbwfEnableFilter() : FbwfDisableFilter();
                if (result == 0)
                {
                    if (enabled)
                    {
                        LOG.LogDebug("Filter enabled for next session");

                        // eNet Client specific exlusions required for roaming profiles to work properly
                        AddExclusion(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Microsoft\Protect");
                        // Exclusions are added only after a successful enable. Each one fails
                        // independently and is logged by AddExclusion.
                        AddExclusion(Configuration.GetInstance().GetConfigurationFilePath());
                        AddExclusion(Configuration.GetInstance().GetLogPath());
                        AddExclusion(Configuration.GetInstance().GetBrowserCookiePath());

                    }
                    else
                    {
                        LOG.LogDebug("Filter disabled for next session");
                    }
                }
            }
            catch (Exception e)
            {
                // Ignore exceptions because at least on CCU3 the check if fbwf is enabled does not work properly so we get an exception if fbwf is disabled OR we do not have admin privileges...
            }
        }
    }
}
