using ENetClient.Communication;
using ENetClient.Environment;
using ENetClient.Logging;
using ENetClient.Plugins;
using ENetClient.Settings;
using ENetClient.Update;
using hs_client_framework;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using Xilium.CefGlue;

namespace ENetClient.Visualisation
{
  /// <summary>
  /// This is the script bridge called from the browser page. Long-running calls reply on worker
  /// threads through c9c.on... callbacks, each guarded by a typeof check.
  /// </summary>
  public class JsC9c : AbstractWebGUIInterface
  {
    /// <summary>
    /// This is the App Paths registry key read by validateCustomButton to find the installed
    /// executable.
    /// </summary>
    private const string TKSC_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\TKS-Communicator.exe";
    private const string TKSC_FILE_NAME = "TKS-Communicator.exe";

    private const string CONFIG_JS_FILE_NAME = "webgui\\config.js";

    private const string WEB_GUI_VERSION = "";

    private const string SET_NET_CONFIGURATION_THREAD_NAME = "Setting Net Configuration";
    private const string PING_SELSATIA_THREAD_NAME = "Ping SELSATIA";
    private const string DISCOVER_UPDATE_THREAD_NAME = "Discovering update";
    private const string PERFORM_UPDATE_THREAD_NAME = "Performing update";
    private const string LOAD_FILE_THREAD_NAME = "Loading file";
    private const string INSTALL_TKSC_THREAD_NAME = "Installing TKS-C";

    /// <summary>
    /// This is the pause in milliseconds after each file is written, so every successful save takes
    /// at least 5 s.
    /// </summary>
    private const int SAVE_WAIT_TIME = 5000;

    private static Logger LOG = LoggerFactory.GetLogger("c9c");

    private CefBrowser m_webBrowser;
    private string m_localVersion;
    /// <summary>
    /// This is set only when a gateway search stopped the plugin "1-6". It tells
    /// stopDiscoveringData whether to start it again.
    /// </summary>
    private bool m_stoppedWhileDiscoveringTKSC;

    /// <param name="webBrowser"></param>
    public JsC9c(CefBrowser webBrowser)
    {
      m_webBrowser = webBrowser;
    }

    /// <summary>
    /// Return codes are 2, 1, -1 or 0. A return of 2 comes from the minimum version check. 1 means
    /// IsNewerVersion(version, local) holds, and -1 means IsNewerVersion(local, version) holds. 0
    /// means the versions are equal or no local version has been set.
    /// </summary>
    public int checkWebGUIVersion(string version)
    {
      string minWebGUIVersion = Configuration.GetInstance().GetMinWebGUIVersion();
      // This check wins over the local version comparison. It returns 2 whenever
      // Updater.IsNewerVersion(version, minimum) holds, and it is skipped when no minimum is
      // configured.
      if (minWebGUIVersion != null && Updater.IsNewerVersion(version, minWebGUIVersion))
      {
        return 2;
      }

      string localVersion = getLocalVersion();
      // Until setLocalVersion has been called there is nothing to compare against, so 0 is
      // returned.
      if (localVersion == null)
      {
        return 0;
      }

      if (Updater.IsNewerVersion(version, localVersion))
      {
        return 1;
      }
      else if (Updater.IsNewerVersion(localVersion, version))
      {
        return -1;
      }
      return 0;
    }

    public void setLocalVersion(string version)
    {
      m_localVersion = version;
    }

    public string getLocalVersion()
    {
      return m_localVersion;
    }

    public bool isLocalContent()
    {
      return WebBrowser.GetInstance().IsLocalContent();
    }

    public bool isOverriding()
    {
      return WebBrowser.GetInstance().IsOverriding();
    }

    public bool setOverriding(bool enabled)
    {
      return WebBrowser.GetInstance().SetOverriding(enabled);
    }

    public void gotoURL(string url, bool ignoreCache)
    {
      WebBrowser.GetInstance().Goto(url, ignoreCache);
    }

    public void sendKeys(string data)
    {
      MainForm mainForm = MainForm.GetInstance();
      // Invoke runs the key sending on the main form's UI thread and blocks this call until it has
      // finished.
      mainForm.Invoke(new MainForm.SendKeysCallBack(mainForm.SendKeyData), new object[] { data });
    }

    public bool setENetBoxIPAddress(string ipAddress)
    {
      return WebBrowser.GetInstance().SetENetBoxIPAddress(ipAddress);
    }

    public string[] getLogFileNames()
    {
      // A log memory limit of 0 is treated as "no logs available", and null is returned.
      if (Configuration.GetInstance().GetLogMaxMemory() == 0)
      {
        return null;
      }

      string path = Configuration.GetInstance().GetLogPath();

      if (!Directory.Exists(path))
      {
        return null;
      }

      string[] logFileNames = Directory.GetFiles(path);
      for (int i = 0, size = logFileNames.Length; i < size; ++i)
      {
        logFileNames[i] = Path.GetFileName(logFileNames[i]);
      }
      return logFileNames;
    }

    public byte[] getLogFileContents(string logFileName)
    {
      // A log memory limit of 0 is treated as "no logs available", and null is returned.
      if (Configuration.GetInstance().GetLogMaxMemory() == 0)
      {
        return null;
      }

      string logPath = Configuration.GetInstance().GetLogPath();
      string path = Path.Combine(logPath, logFileName);
      // Names that resolve outside the log directory, such as "..\x", return null, just as a
      // missing file does.
      if (!IsInsideDirectory(logPath, path) || !File.Exists(path))
      {
        return null;
      }

      // The log file is freed before the read so that ReadAllBytes can open a file the logger may
      // still hold.
      Program.FreeLogFile(path);
      return File.ReadAllBytes(path);
    }

    public string[] getRemovableDrives()
    {
      return HostManager.GetHost().GetRemovableDrives();
    }

    public bool storeFileToRemovableDrive(string fileName, string rootDirectory, string data)
    {
      LOG.LogInfo("Storing file: " + fileName + ", to: " + rootDirectory);

      bool foundDrive = false;
      string[] removableDrives = HostManager.GetHost().GetRemovableDrives();
      // Only entries at odd indexes (1, 3, 5, ...) of the removable drive array are compared with
      // rootDirectory; the entries between them are skipped. The match must be exact and
      // case-sensitive.
      for (int i = 1, size = removableDrives.Length; i < size; i += 2)
      {
        if (removableDrives[i].Equals(rootDirectory))
        {
          foundDrive = true;
          break;
        }
      }

      if (!foundDrive)
      {
        LOG.LogWarning("No removable drive found: " + rootDirectory);
        return false;
      }

      try
      {
        // The path is checked after combining. A rooted or ".."-bearing fileName that leaves the
        // drive is refused and false is returned.
        string filePath = Path.Combine(rootDirectory, fileName);
        if (!IsInsideDirectory(rootDirectory, filePath))
        {
          LOG.LogWarning("File is not located on removable drive: " + fileName + ", drive: " + rootDirectory);
          return false;
        }
        using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.SequentialScan))
        {
          // Invalid base64 throws here and is reported as false. The file has already been created
          // or truncated by this point, and is closed again.
          byte[] fileBytes = Convert.FromBase64String(data);
          fileStream.Write(fileBytes, 0, fileBytes.Length);
          // make sure file is flushed with windows "force unit access" for USB sticks bug
          fileStream.Flush();
        }
        // The caller is blocked for SAVE_WAIT_TIME after the close, and true is returned only once
        // that wait has ended.
        Thread.Sleep(SAVE_WAIT_TIME);
      }
      catch (Exception ex)
      {
        LOG.LogWarning("Exception occurred while storing file: " + fileName + ", to: " + rootDirectory + ", exception: " + ex);
        return false;
      }
      return true;
    }

    public string[] listFilesOnRemovableDrive(string rootDirectory, string filter)
    {
      bool foundDrive = false;
      string[] removableDrives = HostManager.GetHost().GetRemovableDrives();
      // The lookup here must stay in step with the one in storeFileToRemovableDrive: only odd
      // indexes, and an exact match.
      for (int i = 1, size = removableDrives.Length; i < size; i += 2)
      {
        if (removableDrives[i].Equals(rootDirectory))
        {
          foundDrive = true;
          break;
        }
      }

      if (!foundDrive)
      {
        LOG.LogWarning("No removable drive found: " + rootDirectory);
        return null;
      }

      try
      {
        // Only the top directory is searched. Bare file names are returned, and any error gives
        // null.
        string[] files = Directory.GetFiles(rootDirectory, filter, SearchOption.TopDirectoryOnly);

        int length = files.Length;
        string[] result = new string[length];
        for (int i = 0; i < length; ++i)
        {
          result[i] = Path.GetFileName(files[i]);
        }
        return result;
      }
      catch (Exception ex)
      {
        LOG.LogWarning("Exception occurred while listing files in: " + rootDirectory + ", exception: " + ex);
        return null;
      }
    }

    public void getFileFromRemovableDrive(string rootDirectory, string fileName)
    {
      LOG.LogInfo("Reading file: " + fileName + ", from: " + rootDirectory);

      bool foundDrive = false;
      string[] removableDrives = HostManager.GetHost().GetRemovableDrives();
      // The lookup here must stay in step with the one in storeFileToRemovableDrive: only odd
      // indexes, and an exact match.
      for (int i = 1, size = removableDrives.Length; i < size; i += 2)
      {
        if (removableDrives[i].Equals(rootDirectory))
        {
          foundDrive = true;
          break;
        }
      }

      // If no drive matched or the read fails, data stays null and the callback still fires.
      // Concatenating null yields an empty string, so the page receives onFileLoaded("").
      string data = null;
      if (foundDrive)
      {
        try
        {
          string filePath = Path.Combine(rootDirectory, fileName);
          if (!IsInsideDirectory(rootDirectory, filePath))
          {
            LOG.LogWarning("File is not located on removable drive: " + fileName + ", drive: " + rootDirectory);
            return;
          }
          byte[] fileBytes = File.ReadAllBytes(filePath);
          data = Convert.ToBase64String(fileBytes);
        }
        catch (Exception ex)
        {
          LOG.LogWarning("Exception occurred while reading file: " + fileName + ", from: " + rootDirectory + ", exception: " + ex);
        }
      }
      else
      {
        LOG.LogWarning("No removable drive found: " + rootDirectory);
      }

      // onFileLoaded() might not be available when the java code is executed
      // so run onFileLoaded() in a separate thread instead of sparking a
      // infinite loop in the js code (which can crash the task manager on windows)
      new Thread(delegate ()
      {
        m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onFileLoaded !== 'undefined') { c9c.onFileLoaded(\"" + data + "\"); }", "JsC9.getFileFromRemoveableDrive", 0);
      })
      { Name = LOAD_FILE_THREAD_NAME, IsBackground = true }.Start();
    }

    public bool storeFile(string title, string filter, string defaultFileName, string data)
    {
      SaveFileDialog saveFileDialog = new SaveFileDialog();
      saveFileDialog.Title = title;
      saveFileDialog.Filter = filter;
      saveFileDialog.FileName = defaultFileName;
      bool? chosen = saveFileDialog.ShowDialog();

      // A cancelled dialog or an empty file name counts as nothing chosen, and false is returned.
      if (chosen != true || string.IsNullOrEmpty(saveFileDialog.FileName))
      {
        return false;
      }

      defaultFileName = saveFileDialog.FileName;

      try
      {
        using (FileStream fileStream = new FileStream(defaultFileName, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.SequentialScan))
        {
          byte[] fileBytes = Convert.FromBase64String(data);
          fileStream.Write(fileBytes, 0, fileBytes.Length);
          // make sure file is flushed with windows "force unit access" for USB sticks bug
          fileStream.Flush();
        }
        // The caller is blocked for SAVE_WAIT_TIME after the close, and true is returned only once
        // that wait has ended.
        Thread.Sleep(SAVE_WAIT_TIME);
        return true;
      }
      catch (Exception ex)
      {
        LOG.LogWarning("Exception occurred while storing file: " + defaultFileName + ", exception: " + ex);
        return false;
      }
    }

    public void loadFile(string title, string filter)
    {
      OpenFileDialog openFileDialog = new OpenFileDialog();
      openFileDialog.Title = title;
      openFileDialog.Filter = filter;
      openFileDialog.ShowDialog();

      // If the dialog returns no name or the read fails, data stays null and the page receives
      // onFileLoaded("").
      string data = null;
      if (!string.IsNullOrEmpty(openFileDialog.FileName))
      {
        string fileName = openFileDialog.FileName;
        try
        {
          byte[] fileBytes = File.ReadAllBytes(fileName);
          data = Convert.ToBase64String(fileBytes);
        }
        catch (Exception)
        {
          // ignored
        }
      }

      // onFileLoaded() might not be available when the java code is executed
      // so run onFileLoaded() in a separate thread instead of sparking a
      // infinite loop in the js code (which can crash the task manager on windows)
      new Thread(delegate ()
      {
        m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onFileLoaded !== 'undefined') { c9c.onFileLoaded(\"" + data + "\"); }", "JsC9.loadFile", 0);
      })
      { Name = LOAD_FILE_THREAD_NAME, IsBackground = true }.Start();
    }

    public string[] getRootPaths()
    {
      List<string> result = new List<string>();
      foreach (string logicalDrive in Directory.GetLogicalDrives())
      {
        try
        {
          // The listing result is discarded. The call only probes whether a drive can be read, and
          // roots that throw (not ready, no access) are left out.
          Directory.GetDirectories(logicalDrive);
          result.Add(logicalDrive);
        }
        catch (Exception)
        {
          // ignored
        }
      }
      return result.ToArray();
    }

    public string[] getDirectories(string path)
    {
      List<string> result = new List<string>();
      // An unreadable or missing path makes this outer call throw to the caller. Only the
      // per-entry probes are caught.
      foreach (string directory in Directory.GetDirectories(path))
      {
        try
        {
          // The subdirectory listing is only a probe, and unreadable directories are left out.
          // Full paths are returned, as Directory.GetDirectories gives them.
          Directory.GetDirectories(Path.Combine(path, directory));
          result.Add(directory);
        }
        catch (Exception)
        {
          // ignored
        }
      }

      return result.ToArray();
    }

    public string getParentPath(string path)
    {
      DirectoryInfo info = Directory.GetParent(path);
      // A root such as "C:\" has no parent, so null is returned.
      if (info == null)
      {
        return null;
      }
      return info.FullName;
    }

    public string combinePaths(string path1, string path2)
    {
      // Either argument being null returns null instead of throwing.
      if (path1 == null || path2 == null)
      {
        return null;
      }

      return Path.Combine(path1, path2);
    }

    public void close(bool forceReboot)
    {
      HostManager.GetHost().ReturnToDesktop(forceReboot);
    }

    public void restart()
    {
      HostManager.GetHost().RestartClient();
    }

    public string[] getNetworkInterfaces()
    {
      return HostManager.GetHost().GetNetworkInterfaces();
    }

    public string getIPAddress(string networkInterfaceID)
    {
      IPAddress ipAddress = HostManager.GetHost().GetIPAddress(networkInterfaceID);
      if (ipAddress == null)
      {
        return null;
      }

      return ipAddress.ToString();
    }

    public string getMAC(string networkInterfaceID)
    {
      PhysicalAddress physicalAddress = HostManager.GetHost().GetMAC(networkInterfaceID);
      if (physicalAddress == null)
      {
        return null;
      }

      string s = physicalAddress.ToString();
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      // The loop expects a string of 12 hex digits and inserts a dash after every pair except the
      // last. For example, "001A2B3C4D5E" becomes "00-1A-2B-3C-4D-5E".
      for (int i = 0; i < 12; i += 2)
      {
        sb.Append(s[i]);
        sb.Append(s[i + 1]);
        if (i < 10)
        {
          sb.Append('-');
        }
      }
      return sb.ToString();
    }

    public string getSubnetMask(string networkInterfaceID)
    {
      IPAddress subnetMask = HostManager.GetHost().GetSubnetMask(networkInterfaceID);
      if (subnetMask == null)
      {
        return null;
      }
      return subnetMask.ToString();
    }

    public string getGateway(string networkInterfaceID)
    {
      IPAddress gateway = HostManager.GetHost().GetGateway(networkInterfaceID);
      if (gateway == null)
      {
        return null;
      }
      return gateway.ToString();
    }

    public string getDNSServer(string networkInterfaceID)
    {
      IPAddress dns = HostManager.GetHost().GetDNSServer(networkInterfaceID);
      if (dns == null)
      {
        return null;
      }
      return dns.ToString();
    }

    public bool isDHCPEnabled(string networkInterfaceID)
    {
      return HostManager.GetHost().IsDHCPEnabled(networkInterfaceID);
    }

    public void setNetConfiguration(string networkInterfaceID, string ipAddress, string subnetMask, string gateway, string dns)
    {
      // seeting net configuration might take a few seconds
      // thus, we do not wait but run this in a new thread
      new Thread(delegate ()
      {
        // Empty strings are passed to the host as null. A non-empty string is parsed as an IP
        // address; one that is none, like any other failure, gives false.
        bool result;
        try
        {
          result = HostManager.GetHost().SetNetConfiguration(networkInterfaceID,
                                                             string.IsNullOrEmpty(ipAddress) ? null : IPAddress.Parse(ipAddress),
                                                             string.IsNullOrEmpty(subnetMask) ? null : IPAddress.Parse(subnetMask),
                                                             string.IsNullOrEmpty(gateway) ? null : IPAddress.Parse(gateway),
                                                             string.IsNullOrEmpty(dns) ? null : IPAddress.Parse(dns));
        }
        catch (Exception ex)
        {
          LOG.LogWarning("Exception occurred while setting net configuration: " + ex);
          result = false;
        }
        // onNetConfigurationSet() might not be available when the java coded is executed
        // so execute this in separate thread instead of sparking a infinite loop in js
        // code (which can crash the task manager on windows)
        m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onNetConfigurationSet !== 'undefined') { c9c.onNetConfigurationSet(" + (result ? "true" : "false") + "); }", "JsC9.setNetConfiguration", 0);
      })
      { Name = SET_NET_CONFIGURATION_THREAD_NAME, IsBackground = true }.Start();
    }

    public int getTotalMemory()
    {
      ComputerInfo info = new ComputerInfo();
      // Bytes are divided twice by 1024, which gives whole MiB with the remainder dropped.
      return (int)(info.TotalPhysicalMemory / 1024 / 1024);
    }

    public int getUsedTotalMemory()
    {
      Process currentProcess = Process.GetCurrentProcess();
      currentProcess.Refresh();
      // WorkingSet64 is given in whole MiB. Refresh is called first because Process caches its
      // values.
      return (int)(currentProcess.WorkingSet64 / 1024 / 1024);
    }

    public int getUsedManagedMemory()
    {
      // Passing true forces a garbage collection before measuring, so the call can pause. Unlike
      // the other memory getters, the result is in KiB, not MiB.
      return (int)(GC.GetTotalMemory(true) / 1024);
    }

    public void ping(string target)
    {
      // pinging might take a few seconds
      // thus, we do not wait but run this in a new thread
      new Thread(delegate ()
      {
        int time;
        try
        {
          // The ping waits at most 10,000 ms. Any status other than Success, and any exception, is
          // reported as -1. Otherwise the round trip time is reported in milliseconds.
          using (Ping ping = new Ping())
          {
            PingReply reply = ping.Send(target, 10000);
            time = (reply.Status == IPStatus.Success) ? (int)reply.RoundtripTime : -1;
          }
        }
        catch (Exception)
        {
          time = -1;
        }
        // onPingResult() might not be available when the java coded is executed
        // so execute this in separate thread instead of sparking a infinite loop in js
        // code (which can crash the task manager on windows)
        m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onPingResult !== 'undefined') { c9c.onPingResult(" + time + "); }", "JsC9.ping", 0);
      })
      { Name = PING_SELSATIA_THREAD_NAME, IsBackground = true }.Start();
    }

    public void hasAutoUpdate()
    {
      // discovering update might take a few seconds
      // thus, we do not wait but run this in a new thread
      new Thread(delegate ()
      {
        Updater.HasUpdate(delegate (Updater.UpdateState updateState)
        {
          int state;
          switch (updateState)
          {
            // Any state not listed falls through to NO_UPDATE and is reported as 0.
            default:
            case Updater.UpdateState.NO_UPDATE:
              state = 0;
              break;
            case Updater.UpdateState.UPDATE_FOUND:
              state = 1;
              break;
            case Updater.UpdateState.UPDATE_INSTALLED:
              state = 2;
              break;
            case Updater.UpdateState.UPDATE_FAILED:
              state = 3;
              break;
          }

          // onAutoUpdateCheck() might not be available when the java code is executed
          // so execute this in separate thread instead of sparking a infinite loop in js
          // code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onAutoUpdateCheck !== 'undefined') { c9c.onAutoUpdateCheck(" + state + "); }", "JsC9.hasAutoUpdate", 0);
        });
      })
      { Name = DISCOVER_UPDATE_THREAD_NAME, IsBackground = true }.Start();
    }

    public string getUpdateVersion()
    {
      return Updater.GetUpdateVersion();
    }

    public void performAutoUpdate()
    {
      // installing an update might take some time
      // thus, we do not wait but run this in a new thread
      new Thread(delegate ()
      {
        Updater.InstallUpdate(delegate (Updater.UpdateState updateState)
        {
          int state;
          switch (updateState)
          {
            // Any state not listed is reported as 3, the same code as UPDATE_FAILED.
            default:
            case Updater.UpdateState.UPDATE_FAILED:
              state = 3;
              break;
            case Updater.UpdateState.UPDATE_FAILED_FBWF:
              state = 4;
              break;
            case Updater.UpdateState.DOWNLOADING:
              state = 5;
              break;
            case Updater.UpdateState.DOWNLOADING_FAILED:
              state = 6;
              break;
            case Updater.UpdateState.INSTALLING:
              state = 7;
              break;
          }
          // onAutoUpdateResult() might not be available when the java code is executed
          // so execute this in separate thread instead of sparking a infinite loop in js
          // code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onAutoUpdateResult !== 'undefined') { c9c.onAutoUpdateResult(" + state + "); }", "JsC9.performAutoUpdate", 0);
        });
      })
      { Name = PERFORM_UPDATE_THREAD_NAME, IsBackground = true }.Start();
    }

    public string getContentErrorURL()
    {
      return WebBrowser.GetInstance().GetContentErrorURL();
    }

    public string getContentErrorText()
    {
      return WebBrowser.GetInstance().GetContentErrorText();
    }

    public int getContentErrorStatus()
    {
      return WebBrowser.GetInstance().GetContentErrorStatus();
    }

    public void resetContentError()
    {
      WebBrowser.GetInstance().ResetContentError();
    }

    public void setTime(double time)
    {
      DateTime start = new DateTime(1970, 1, 1);
      // The stored offset is the local clock minus the given epoch time, in milliseconds. For
      // example, if the local clock reads 1,000,000 ms since 1970 and time is 999,000, the offset
      // is +1,000 ms, meaning the local clock is ahead by 1 s. Neither value is converted to UTC,
      // so both are read on the local clock.
      Program.SetTimeOffset(TimeSpan.FromMilliseconds(((DateTime.Now - start).TotalMilliseconds - time)));
    }

    public bool setLocalTime(double time)
    {
      DateTime newDateTime = new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(time);
      try
      {
        // The date is set first and the time of day second, both from the same value. Either call
        // throws when the process may not change the system clock, and the method then returns
        // false without recording an offset.
        Microsoft.VisualBasic.DateAndTime.Today = newDateTime;
        Microsoft.VisualBasic.DateAndTime.TimeOfDay = newDateTime;
        // The offset is recorded after the clock has been set, so it comes out close to zero.
        setTime(time);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool hasAdminRights()
    {
      return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public void setCurrentMAC(string mac)
    {
      // The MAC is normalised to uppercase hex with the colons removed, so "00:1a:2b:3c:4d:5e"
      // becomes "001A2B3C4D5E".
      CQuadEnvironment._item.systemId = mac.Replace(":", "").ToUpper();
    }

    public void startDiscoveringData(string search)
    {
      // Search keys are matched exactly and case-sensitively. A null search throws.
      if (search.Equals("enetbox"))
      {
        List<IPAddress> ipAddresses = ENetBoxManagerMDns.GetIPAddresses();
        // The list is shared with the search callbacks and is cleared under its own lock.
        // getDiscoveredData copies it under the same lock.
        lock (ipAddresses)
        {
          ipAddresses.Clear();
        }

        ENetBoxManagerMDns.StartSearch(delegate (IPAddress ipAddress)
        {
          LOG.LogDebug(string.Format("Found eNetBox with ip {0}.", ipAddress.ToString()));
          // onDataFound() might not be available when the java code is executed
          // so run onDataFound() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataFound !== 'undefined') { c9c.onDataFound(\"" + ipAddress.ToString() + "\"); }", "JsC9.startDiscoveringData", 0);
        });
      }
      else if (search.Equals("tksipgateway"))
      {
        // The plugin with ID "1-6" is sent EXIT before the gateway search. The flag records that
        // this happened, so stopDiscoveringData sends START only when this method stopped it.
        Plugin plugin = PluginManager.GetPluginByID("1-6");
        PluginInstance pluginInstance = plugin == null ? null : plugin.GetFirstInstance();
        if (pluginInstance != null)
        {
          pluginInstance.ReceiveBroadcast("1-6", "EXIT");
          m_stoppedWhileDiscoveringTKSC = true;
        }

        List<IPAddress> ipAddresses = TKSIPGatwayManager.GetIPAddresses();
        lock (ipAddresses)
        {
          ipAddresses.Clear();
        }

        TKSIPGatwayManager.StartSearch(delegate (IPAddress ipAddress)
        {
          // onDataFound() might not be available when the java code is executed
          // so run onDataFound() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataFound !== 'undefined') { c9c.onDataFound(\"" + ipAddress.ToString() + "\"); }", "JsC9.startDiscoveringData", 0);
        });
      }
      else if (search.Equals("micromaticgateway"))
      {
        List<IPAddress> ipAddresses = MSW4Manager.GetIPAddresses();
        lock (ipAddresses)
        {
          ipAddresses.Clear();
        }

        MSW4Manager.StartSearch(delegate (IPAddress ipAddress)
        {
          // onDataFound() might not be available when the java code is executed
          // so run onDataFound() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataFound !== 'undefined') { c9c.onDataFound(\"" + ipAddress.ToString() + "\"); }", "JsC9.startDiscoveringData", 0);
        });
      }
    }

    public void stopDiscoveringData(string search)
    {
      if (search.Equals("enetbox"))
      {
        ENetBoxManagerMDns.StopSearch();
      }
      else if (search.Equals("tksipgateway"))
      {
        TKSIPGatwayManager.StopSearch();

        // The plugin is restarted only if startDiscoveringData stopped it. The flag is cleared
        // first, so a second stop does not send START twice.
        if (m_stoppedWhileDiscoveringTKSC)
        {
          m_stoppedWhileDiscoveringTKSC = false;
          Plugin plugin = PluginManager.GetPluginByID("1-6");
          PluginInstance pluginInstance = plugin == null ? null : plugin.GetFirstInstance();
          if (pluginInstance != null)
          {
            pluginInstance.ReceiveBroadcast("1-6", "START");
          }
        }
      }
      else if (search.Equals("micromaticgateway"))
      {
        MSW4Manager.StopSearch();
      }
    }

    public string[] getDiscoveredData(string search)
    {
      if (search.Equals("enetbox"))
      {
        List<IPAddress> ipAddresses = ENetBoxManagerMDns.GetIPAddresses();
        lock (ipAddresses)
        {
          // Copying under the lock gives a consistent snapshot even while the search keeps adding
          // addresses.
          int count = ipAddresses.Count;
          string[] result = new string[count];
          for (int i = 0; i < count; ++i)
          {
            result[i] = ipAddresses[i].ToString();
          }
          return result;
        }
      }
      else if (search.Equals("tksipgateway"))
      {
        List<IPAddress> ipAddresses = TKSIPGatwayManager.GetIPAddresses();
        lock (ipAddresses)
        {
          int count = ipAddresses.Count;
          string[] result = new string[count];
          for (int i = 0; i < count; ++i)
          {
            result[i] = ipAddresses[i].ToString();
          }
          return result;
        }
      }
      else if (search.Equals("micromaticgateway"))
      {
        List<IPAddress> ipAddresses = MSW4Manager.GetIPAddresses();
        lock (ipAddresses)
        {
          int count = ipAddresses.Count;
          string[] result = new string[count];
          for (int i = 0; i < count; ++i)
          {
            result[i] = ipAddresses[i].ToString();
          }
          return result;
        }
      }
      // An unknown search key returns null, while the start, stop and check methods ignore an
      // unknown key silently.
      return null;
    }

    public void checkData(string search, string data)
    {
      if (search.Equals("enetbox"))
      {
        ENetBoxManagerMDns.CheckENetBoxIP(data, delegate (bool valid)
        {
          // onDataChecked() might not be available when the java code is executed
          // so run onDataChecked() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataChecked !== 'undefined') { c9c.onDataChecked(" + (valid ? "true" : "false") + "); }", "JsC9.checkData", 0);
        });
      }
      else if (search.Equals("tksipgateway"))
      {
        TKSIPGatwayManager.CheckTKSIPGatewayIP(data, delegate (bool valid)
        {
          // onDataChecked() might not be available when the java code is executed
          // so run onDataChecked() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataChecked !== 'undefined') { c9c.onDataChecked(" + (valid ? "true" : "false") + "); }", "JsC9.checkData", 0);
        });
      }
      else if (search.Equals("micromaticgateway"))
      {
        MSW4Manager.CheckMSW4GatewayIP(data, delegate (bool valid)
        {
          // onDataChecked() might not be available when the java code is executed
          // so run onDataChecked() in a separate thread instead of sparking a
          // infinite loop in the js code (which can crash the task manager on windows)
          m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onDataChecked !== 'undefined') { c9c.onDataChecked(" + (valid ? "true" : "false") + "); }", "JsC9.checkData", 0);
        });
      }
    }

    public void executeCustomButton(string id, string data)
    {
      if (id.Equals("tkscinstall"))
      {
        // installing TKSC might take some time
        // thus, we do not wait but run this in a new thread
        new Thread(delegate ()
        {
          // The plugin "1-6" is sent EXIT before installing. It is sent START again only on a
          // verified install, so on any failure it stays stopped.
          Plugin plugin = PluginManager.GetPluginByID("1-6");
          PluginInstance pluginInstance = plugin == null ? null : plugin.GetFirstInstance();
          if (pluginInstance != null)
          {
            pluginInstance.ReceiveBroadcast("1-6", "EXIT");
          }

          Updater.InstallTKSC(data, delegate (Updater.UpdateState updateState)
          {
            int state;
            switch (updateState)
            {
              // Every state not listed, including UPDATE_FAILED, is reported as 3.
              default:
                state = 3;
                break;
              case Updater.UpdateState.UPDATE_INSTALLED:
                // UPDATE_INSTALLED counts as success (2) only if the installed executable can be
                // found through the registry. Otherwise it is reported as failure (3).
                if (validateCustomButton(id))
                {
                  state = 2;
                  if (pluginInstance != null)
                  {
                    pluginInstance.ReceiveBroadcast("1-6", "START");
                  }
                }
                else
                {
                  state = 3;
                }
                break;
              case Updater.UpdateState.UPDATE_FAILED_FBWF:
                state = 4;
                break;
              case Updater.UpdateState.DOWNLOADING:
                state = 5;
                break;
              case Updater.UpdateState.DOWNLOADING_FAILED:
                state = 6;
                break;
              case Updater.UpdateState.INSTALLING:
                state = 7;
                break;
            }
            // onCustomButtonResult() might not be available when the java code is executed
            // so execute this in separate thread instead of sparking a infinite loop in js
            // code (which can crash the task manager on windows)
            m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onCustomButtonResult !== 'undefined') { c9c.onCustomButtonResult(" + state + "); }", "JsC9.executeCustomButton", 0);
          });
        })
        { Name = INSTALL_TKSC_THREAD_NAME, IsBackground = true }.Start();
      }
    }

    public bool validateCustomButton(string id)
    {
      if (id.Equals("tkscinstall"))
      {
        // The App Paths entry is opened read-only under HKLM. If it is missing, the program counts
        // as not installed.
        RegistryKey key = Registry.LocalMachine.OpenSubKey(TKSC_REGISTRY_KEY, false);
        if (key == null) return false;
        // The key's default value holds the registered path. Only its directory is kept, and the
        // expected file name is joined to it before checking that the file exists.
        String tkscPath = (String)key.GetValue("");
        key.Close();
        tkscPath = Path.Combine(Path.GetDirectoryName(tkscPath), TKSC_FILE_NAME);
        return tkscPath != null && File.Exists(tkscPath);
      }
      // Any ID other than "tkscinstall" always counts as valid.
      return true;
    }

    public void setAutoBoot(bool enabled)
    {
      Configuration configuration = Configuration.GetInstance();
      // The call does nothing unless auto configure is enabled and auto boot is possible.
      if (!configuration.IsAutoConfigureEnabled() || !configuration.CanAutoBoot()) return;
      if (enabled)
      {
        HostManager.GetHost().ApplyAutoBoot(false, false);
      }
      else
      {
        HostManager.GetHost().RemoveAutoBoot(false);
      }
    }

    public string getHostName()
    {
      return HostManager.GetHost().GetName();
    }

    private static bool IsInsideDirectory(string baseDirectory, string path)
    {
      // The base path is made absolute and given a trailing separator so that a sibling such as
      // "E:\data2" does not pass as lying inside "E:\data". GetFullPath also resolves ".."
      // segments, so "E:\data\..\x" is judged by where it really ends up. An empty or null base
      // stands for the current directory.
      string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        basePath += Path.DirectorySeparatorChar;
      }
      // The comparison ignores case, as Windows paths do, so "e:\DATA\f.txt" counts as inside
      // "E:\data\".
      return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }
  }
}
