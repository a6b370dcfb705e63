using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using Microsoft.Win32;

namespace RobotStudio.API.Internal
{
  /// <summary>
  /// Logs some information about the machine and the software.
  /// </summary>
  public static class UsageLogger
  {
    // For unit tests
    public static void InitializeForTest(TextWriter writer)
    {
      _logWriter = writer;
      _pendingLogItems = new BlockingCollection<string>();

      StartLoggerThread();
    }

    /// <summary>
    /// Initializes the log system, possibly submitting old log files. Call once per application session.
    /// </summary>
    /// <param name="allowEgress">
    /// Whether any internet interaction is allowed. If this is false, no contact with any other service will
    /// be attempted.
    /// </param>
    [ExcludeFromCodeCoverage]
    public static void Initialize(bool allowEgress)
    {
      // The queue must exist before the logger thread starts and before any Log call; Log and
      // LogError drop items while it is null.
      _pendingLogItems = new BlockingCollection<string>();

      _logDir = Path.Combine(ApiConfiguration.CommonAppDataDirectory, "UsageLogs");
      ApiConfiguration.EnsureDirectory(_logDir, true);

      DateTime t1 = DateTime.Now;
      int failCount = 0;
      // Retries with the timestamp one second later on each IOException; after 10 failures the
      // exception propagates and no log is started.
      while (_logWriter == null)
      {
        try
        {
          string fileName = "RobotStudio-"+t1.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
          _curLogFilePath = Path.Combine(_logDir, fileName+".rslog");
          // The 256-character buffer keeps little unwritten data in memory, so a crash loses at
          // most a small tail of the log.
          _logWriter = new StreamWriter(_curLogFilePath, false, Encoding.UTF8, 256);
        }
        catch (IOException)
        {
          if (++failCount == 10)
            throw;
          // Because of IO latency there may be another process that has created a file
          // with a colliding name.
          t1 = t1.AddSeconds(1);
        }
      }

      // Upload runs before the log thread starts; it skips _curLogFilePath, so it must already
      // hold the new file's path.
      if (allowEgress)
      {
        string svcUrl = WebHelper.Url.Services;
        if (!String.IsNullOrEmpty(svcUrl))
          UploadLogFiles(svcUrl+"/Usage/Upload");
      }
      // Only files older than 21 days are removed, so files written after the upload started are
      // not affected by this cleanup.
      DeleteOldLogFiles();

      StartLoggerThread();

      // Lets a suspend event write and flush a marker before the machine sleeps.
      SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
    }

    private static void StartLoggerThread()
    {
      _loggerThread = new Thread(LoggerThreadMain);
      // A background thread does not keep the process alive; Shutdown is what writes the end of
      // the log.
      _loggerThread.IsBackground = true;
      _loggerThread.Start();
    }

    private static void LoggerThreadMain()
    {
      // The header is written on the logger thread so the WMI and license queries do not slow down
      // the caller.
      InitializeLog();

      foreach (string item in _pendingLogItems.GetConsumingEnumerable())
      {
        // Shutdown enqueues null as a stop marker, so the loop ends at the marker, after the items
        // queued before it.
        if (item == null)
          break;

        _logWriter.WriteLine(item);
        // Flushes only when the queue is empty, so a burst of items is written with a single
        // flush.
        if (_pendingLogItems.Count == 0)
          _logWriter.Flush();
      }

      WriteLogEnd();
    }

    /// <summary>
    /// Waits until all pending log entries have been taken by the logger thread.
    /// </summary>
    internal static void FlushLog()
    {
      if (_loggerThread == null)
        return;

      // Waits only until the thread has taken the items, not until they are written; it polls
      // every 5 ms and has no timeout, and stops when Shutdown has cleared the queue.
      while (_pendingLogItems?.Count > 0)
        Thread.Sleep(5);
    }

    /// <summary>
    /// Gets the machine ID.
    /// This is stored as a global string and is set when the system information is written.
    /// </summary>
    public static string MachineId
    {
      get { return _machineId; }
    }

    [ExcludeFromCodeCoverage]
    private static void DeleteOldLogFiles()
    {
      string[] fileNames = Directory.GetFiles(_logDir, "*.rslog");
      // Age is taken from the creation time, so a log is deleted 21 days after its session
      // started, whether or not it was uploaded.
      DateTime threshold = DateTime.Now.AddDays(-21);
      foreach (string fileName in fileNames)
      {
        // Delete all logs older than a certain date.
        try
        {
          if (File.GetCreationTime(fileName) < threshold)
            File.Delete(fileName);
        }
        catch
        {
          // Ignore all exceptions. We don't want the logs to cause problems for the app.
        }
      }
    }

    /// <summary>
    /// Uploads all inactive log files in the logs directory.
    /// This is done asynchronously so as not to slow down application startup.
    /// After 3 consecutive failed uploads the task exits.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static void UploadLogFiles(string svcUrl)
    {
      Task.Factory.StartNew(delegate()
      {
        string[] fileNames = Directory.GetFiles(_logDir, "*.rslog");

        // The file list is read before the connectivity check, so a file created after the list is
        // taken waits for the next session.
        if (!WebHelper.HasInternetConnectivity)
          return;

        using (var webClient = new WebClient())
        {
          int failCount = 0;
          foreach (string fileName in fileNames)
          {
            // The active log of this session is still open for writing and must not be sent or
            // deleted.
            if (String.Equals(fileName, _curLogFilePath, StringComparison.OrdinalIgnoreCase))
              continue;

            // failCount resets after each success, so only 3 failures in a row stop the task; the
            // remaining files stay on disk for a later session.
            if (failCount >= 3)
              return;

            try
            {
              MemoryStream ms = new MemoryStream();
              // The GZip stream must be disposed before ms.ToArray(); otherwise the compressed
              // data is incomplete.
              using (GZipStream cs = new GZipStream(ms, CompressionMode.Compress))
              {
                byte[] bytes = File.ReadAllBytes(fileName);
                cs.Write(bytes, 0, bytes.Length);
              }
              // The body is the Base64 text of the gzip bytes, sent as ASCII, with
              // ?compression=gzip telling the service how to decode it.
              string content = Convert.ToBase64String(ms.ToArray());

              webClient.UploadData(svcUrl+"?compression=gzip", Encoding.ASCII.GetBytes(content));

              Thread.Sleep(50);
              // A file is deleted only after UploadData returns without an exception, so a failed
              // upload keeps the file for a later retry.
              File.Delete(fileName);

              failCount = 0;
            }
            catch
            {
              ++failCount;
              // Ignore all exceptions. We don't want the logs to cause problems for the app.
            }
          }
        }
      });
    }

    /// <summary>
    /// Writes information about the machine to the given log writer.
    /// </summary>
    public static void WriteSystemInfo(TextWriter logWriter)
    {
      string machineIdPath = Path.Combine(ApiConfiguration.CommonAppDataDirectory, "MachineId.txt");
      if (!File.Exists(machineIdPath))
      {
        try
        {
          // A new GUID is created once and stored, so the machine keeps the same id across
          // sessions and users.
          File.WriteAllText(machineIdPath, Guid.NewGuid().ToString());
        }
        catch
        {
          // Some problems with having CommonAppData on NTFS upgrades, etc. I think this means we do not have write access, and CommonAppData
          // cannot be created if it does not exist.
        }
      }
      // If the write above failed and the file is missing, this throws, and InitializeLog records
      // a creation failure in the log.
      _machineId = File.ReadAllText(machineIdPath);

      int coreCount = 0;
      List<string> procNames = new List<string>();
      // Each searcher and its results are disposed once read, which releases their COM objects.
      using (var cpuSearcher = new System.Management.ManagementObjectSearcher("Select * from Win32_Processor"))
      using (var cpuObjs = cpuSearcher.Get())
        foreach (var cpuObj in cpuObjs)
        {
          // Core counts are summed over all processor sockets; the names are deduplicated later, so
          // identical CPUs appear once.
          coreCount += int.Parse(cpuObj["NumberOfCores"].ToString());
          procNames.Add(cpuObj["Name"].ToString());
        }

      IPGlobalProperties ipProps = IPGlobalProperties.GetIPGlobalProperties();

      List<System.Management.ManagementObject> gfxObjs;
      using (var gfxSearcher = new System.Management.ManagementObjectSearcher("Select * from Win32_VideoController"))
      using (var gfxResults = gfxSearcher.Get())
        gfxObjs = gfxResults.OfType<System.Management.ManagementObject>().ToList();

      System.Management.ManagementObject sysObj;
      using (var sysSearcher = new System.Management.ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
      using (var sysResults = sysSearcher.Get())
        sysObj = sysResults.OfType<System.Management.ManagementObject>().FirstOrDefault();

      var macAddresses = GetMACAddresses();

      var mem = new Win32.MEMORYSTATUSEX();
      Win32.GlobalMemoryStatusEx(mem);

      logWriter.WriteLine("MachineId="+_machineId);
      logWriter.WriteLine("OSIdentifier="+Environment.OSVersion);
      logWriter.WriteLine("OSVersion="+Environment.OSVersion.Version);
      logWriter.WriteLine("OSLanguage="+CultureInfo.InstalledUICulture.Name+"|"+CultureInfo.InstalledUICulture.EnglishName);
      logWriter.WriteLine("OSBitness="+(Environment.Is64BitOperatingSystem ? "64" : "32"));
      logWriter.WriteLine("CLRVersion="+Environment.Version);
      logWriter.WriteLine("Locale="+CultureInfo.CurrentCulture.Name+"|"+CultureInfo.CurrentCulture.EnglishName);
      logWriter.WriteLine("ProcessorCoreCount="+coreCount);
      logWriter.WriteLine("ProcessorLogicalCount="+Environment.ProcessorCount);
      logWriter.WriteLine("ProcessorNames="+String.Join("|", procNames.Distinct()));
      logWriter.WriteLine("PhysicalMemory="+mem.ullTotalPhys);
      if (gfxObjs.Count > 0)
      {
        try
        {
          logWriter.WriteLine("GfxCardNames="+String.Join("|", gfxObjs.Select(m => m["Name"].ToString())));
          // DriverDate is a WMI datetime string; its first 8 characters are the date part, for
          // example 20190315 from 20190315000000.000000-000.
          logWriter.WriteLine("GfxDriverDates="+String.Join("|", gfxObjs.Select(m => m["DriverDate"].ToString().Substring(0, 8)))); // cut off time part
          logWriter.WriteLine("GfxDriverVersions="+String.Join("|", gfxObjs.Select(m => m["DriverVersion"].ToString())));
        }
        catch
        {
          // Dynamic video controllers may not have a driver date property 
        }
      }
      logWriter.WriteLine("NumDisplays="+System.Windows.Forms.Screen.AllScreens.Length);
      logWriter.WriteLine("PrimaryDisplayResolution="+
        System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width+"x"+
        System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);

      logWriter.WriteLine("Renderer="+Options.GetValue("RobotStudio", "Graphics.Renderer"));

      logWriter.WriteLine("Domain="+(String.IsNullOrWhiteSpace(ipProps.DomainName) ? "<local>" : ipProps.DomainName));
      logWriter.WriteLine("LanMAC="+macAddresses.Item1);
      logWriter.WriteLine("WirelessMAC="+macAddresses.Item2);

      if (sysObj != null)
      {
        logWriter.WriteLine("ComputerManufacturer="+sysObj["Manufacturer"].ToString());
        logWriter.WriteLine("ComputerModel="+sysObj["Model"].ToString());
        logWriter.WriteLine("PCSystemType="+sysObj["PCSystemType"].ToString());
      }

      logWriter.Flush();
    }

    private static void WriteSessionInfo(TextWriter logWriter)
    {
      Process currentProcess = Process.GetCurrentProcess();

      // Trial and invalid licenses are excluded from the license list; the premium license is
      // checked separately below.
      var validLicenses = LicenseValidator.GetInstalledLicenses().Where(l => l.IsValid && !l.IsTrial);
      var licenseFeatures = validLicenses.SelectMany(l => l.Features).Distinct().ToList();

      LicenseInformation licenseInfo;
      bool premiumLicense = LicenseValidator.GetLicenseInformation("Premium", out licenseInfo);
      // GetLicenseInformation succeeding only means the license was found; it also has to be valid
      // to count as premium.
      if (premiumLicense)
        premiumLicense = licenseInfo.IsValid;

      // The absence of StationLogic.dll is used as the sign of a minimal install.
      bool minimalInstall = !File.Exists(Path.Combine(ApiConfiguration.BinDirectory, "StationLogic.dll"));

      logWriter.WriteLine("SessionId="+Guid.NewGuid());
      logWriter.WriteLine("SessionStart="+_startTimeUtc.ToLocalTime().ToString(CultureInfo.InvariantCulture));
      logWriter.WriteLine("SessionStartUtc="+_startTimeUtc.ToString(CultureInfo.InvariantCulture));
      logWriter.WriteLine("AppVersion="+currentProcess.MainModule.FileVersionInfo.FileVersion);
      logWriter.WriteLine("BuildTag="+ApiConfiguration.BuildTag);
      logWriter.WriteLine("AppBitness="+(Environment.Is64BitProcess ? "64" : "32"));
      logWriter.WriteLine("AppLanguage="+CultureInfo.CurrentUICulture.Name+"|"+CultureInfo.CurrentUICulture.EnglishName);
      // Each entry is Type;key, and VendorInfo is used when there is no activation key.
      logWriter.WriteLine("Licenses="+String.Join("|", validLicenses.Select(l => l.Type+";"+(String.IsNullOrEmpty(l.ActivationKey) ? l.VendorInfo : l.ActivationKey))));
      logWriter.WriteLine("LicenseFeatures="+String.Join("|", licenseFeatures));
      logWriter.WriteLine("LicenseLevel="+(premiumLicense ? (licenseInfo.IsTrial ? "Trial" : "Premium") : "Free"));
      logWriter.WriteLine("PremiumLicenseType="+(premiumLicense ? licenseInfo.Type.ToString() : "NA"));
      logWriter.WriteLine("MinimalInstall="+minimalInstall);
      logWriter.WriteLine("BackstageStartPage="+Options.GetValue("RobotStudio", "Backstage.StartPage"));
      logWriter.WriteLine("ColorTheme="+Options.GetValue("RobotStudio", "Appearance.ColorTheme"));
      logWriter.Flush();
    }

    private static void WriteLogEnd()
    {
      // Write usage statistics at the end of the log
      try
      {
        Process currentProcess = Process.GetCurrentProcess();

        // A log without these end markers was ended without Shutdown, for example by a crash or a
        // thread abort.
        _logWriter.WriteLine("----LOG END----");
        _logWriter.WriteLine("----STATS BEGIN----");
        _logWriter.WriteLine("TotalTime="+(DateTime.UtcNow - _startTimeUtc).ToString(null, CultureInfo.InvariantCulture));
        _logWriter.WriteLine("TotalProcessorTime="+currentProcess.TotalProcessorTime.ToString(null, CultureInfo.InvariantCulture));
        _logWriter.WriteLine("PeakWorkingSet="+currentProcess.PeakWorkingSet64);
        _logWriter.WriteLine("PeakVirtualSize="+currentProcess.PeakVirtualMemorySize64);
        _logWriter.WriteLine("----STATS END----");
        // Closing here and setting the field to null ends the writer's lifetime; nothing writes to
        // the log after this.
        _logWriter.Close();
        _logWriter = null;
      }
      catch { }
    }

    /// <summary>
    /// Writes the log header with system and session information.
    /// </summary>
    private static void InitializeLog()
    {
      try
      {
        // The format tag is flushed on its own, so even a log whose header fails starts with an
        // identifiable line.
        _logWriter.WriteLine("RobotStudioUsage|V1");
        _logWriter.Flush();

        _logWriter.WriteLine("----HEADER BEGIN----");
        WriteSystemInfo(_logWriter);
        WriteSessionInfo(_logWriter);
        _logWriter.WriteLine("----HEADER END----");
        _logWriter.WriteLine("----LOG BEGIN----");
        _logWriter.Flush();
      }
      catch (Exception exLogInit)
      {
        // The writer stays open after a failure, so later entries are still recorded after the
        // failure marker.
        if (_logWriter != null)
        {
          try
          {
            _logWriter.WriteLine("----LOG CREATION FAILURE----");
            _logWriter.WriteLine(exLogInit.ToString());
            _logWriter.Flush();
          }
          catch { } // Ignore all exceptions. We don't want the logs to cause problems for the app.
        }
      }
    }

    private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
      switch (e.Mode)
      {
        case PowerModes.Suspend:
          Log("SystemEvent", "Suspend");
          // Blocks until the queue is drained, so the suspend marker is taken before the machine
          // sleeps.
          FlushLog();
          break;

        case PowerModes.Resume:
          Log("SystemEvent", "Resume");
          break;
      }
    }

    /// <summary>
    /// Marks the end of what will be logged. No more log data can be entered after this.
    /// </summary>
    internal static void Shutdown()
    {
      if (_pendingLogItems == null)
        return;

      // The null marker makes the logger thread stop even if it is blocked waiting for items;
      // CompleteAdding then rejects any further Add. Both are done under the queue lock, so an
      // item being logged meanwhile is either queued before the marker or dropped.
      lock (_queueLock)
      {
        _pendingLogItems.Add(null);
        _pendingLogItems.CompleteAdding();
      }

      // Allows 5 seconds for the footer to be written before the thread is forcibly aborted.
      if (!_loggerThread.Join(5000))
        _loggerThread.Abort();

      // Setting the queue to null makes later Log calls return without doing anything.
      _pendingLogItems = null;
    }

    /// <summary>
    /// Logs arbitrary message to the usage log.
    /// </summary>
    /// <param name="args">Any number of string parameters representing the contents of the log item.</param>
    public static void Log(params string[] args)
    {
      if (_pendingLogItems == null)
        return;

      if (args.Length == 0)
        return;

      // Timestamps are the elapsed time since the session started, for example 00:01:05.1230000,
      // not wall-clock time.
      string timestamp = (DateTime.UtcNow - _startTimeUtc).ToString(null, CultureInfo.InvariantCulture);

      AddItem(timestamp+"|"+String.Join("|", args));
    }

    /// <summary>
    /// Logs arbitrary error message to the usage log and flushes the log.
    /// </summary>
    /// <param name="args">Any number of string parameters representing the contents of the log item.</param>
    public static void LogError(params string[] args)
    {
      if (_pendingLogItems == null)
        return;

      if (args.Length == 0)
        return;

      string timestamp = (DateTime.UtcNow - _startTimeUtc).ToString(null, CultureInfo.InvariantCulture);

      AddItem(timestamp+"|Error|"+String.Join("|", args));
      // Errors are drained before returning, so they are taken from the queue even if the process
      // dies soon after.
      FlushLog();
    }

    internal static void LogException(Exception ex, bool userVisible)
    {
      if (_pendingLogItems == null)
        return;

      if (ex == null)
        throw new ArgumentNullException("ex");

      // Only the first 400 exceptions are logged per session, which keeps a repeating failure from
      // flooding the log.
      ++_exceptionCount;
      if (_exceptionCount > 400)
        return;

      // For an AggregateException the inner exception's type is reported, because the wrapper type
      // says little about the cause.
      string exceptionType = ex is AggregateException && ex.InnerException != null ? ex.InnerException.GetType().FullName : ex.GetType().FullName;
      // The GUID gives this event line an id of its own.
      Log("Exception", Guid.NewGuid().ToString("D"), exceptionType, userVisible ? "UserVisible" : "Silent");

      StringBuilder sb = new StringBuilder();

      sb.AppendLine("----EXCEPTION BEGIN----");
      sb.AppendLine(ex.Message);
      try
      {
        sb.AppendLine(ex.StackTrace); // StackTrace is a property and hence can throw an exception if the exception object contains invalid data. Fudged exception objects have been seen in our logs.
        ExceptionLogMessage.AppendAdditionalExceptionData(sb, ex);
      }
      catch { } // Ignore.

      // Walks the whole chain of inner exceptions; each level is written with its type name,
      // message and stack trace.
      ex = ex.InnerException;
      while (ex != null)
      {
        sb.AppendLine("Inner exception: "+ex.GetType().Name);
        sb.AppendLine(ex.Message);
        try
        {
          sb.AppendLine(ex.StackTrace); // StackTrace is a property and hence can throw an exception if the exception object contains invalid data. Fudged exception objects have been seen in our logs.
          ExceptionLogMessage.AppendAdditionalExceptionData(sb, ex);
        }
        catch { } // Ignore.
        ex = ex.InnerException;
      }
      sb.AppendLine("----EXCEPTION END----");

      // The whole exception block is queued as one item, so lines from other threads cannot be
      // mixed into it.
      AddItem(sb.ToString());
      FlushLog();
    }

    /// <summary>
    /// Queues an item unless Shutdown has completed or cleared the queue, which it does under the
    /// same lock.
    /// </summary>
    private static void AddItem(string item)
    {
      lock (_queueLock)
      {
        if (_pendingLogItems != null && !_pendingLogItems.IsAddingCompleted)
          _pendingLogItems.Add(item);
      }
    }

    private static void UploadFile(string url, string fileName)
    {
      var request = WebRequest.Create(url) as HttpWebRequest;
      var proxy = WebRequest.GetSystemWebProxy();
      proxy.Credentials = CredentialCache.DefaultCredentials;
      request.Proxy = proxy;
      request.Method = "POST";
      request.ContentType = "text/raw;";

      byte[] data = File.ReadAllBytes(fileName);

      request.ContentLength = data.Length;

      using (var stream = request.GetRequestStream())
      {
        stream.Write(data, 0, data.Length);
      }

      using (var response = request.GetResponse() as HttpWebResponse)
      {
        Console.WriteLine(new StreamReader(response.GetResponseStream()).ReadToEnd());
      }
    }

    private static Tuple<string, string> GetMACAddresses()
    {
      string lanMac = "<unknown>";
      string wifiMac = "<unknown>";
      foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
          nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
          nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
        {
          var desc = nic.Description.ToLower();
          // Only adapters whose description looks like a physical wired card are used, which skips
          // virtual adapters reported as Ethernet; if several match, the last one wins.
          if (desc.Contains("gigabit") || desc.Contains("pro/100") || desc.Contains("10/100") || desc.Contains("1000") || desc.Contains("fast ethernet"))
          {
            var addrBytes = nic.GetPhysicalAddress().GetAddressBytes();
            // Only 6-byte addresses are formatted, for example 00-1A-2B-3C-4D-5E; other lengths
            // leave the value as <unknown>.
            if (addrBytes.Length == 6)
              lanMac = String.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", addrBytes[0], addrBytes[1], addrBytes[2], addrBytes[3], addrBytes[4], addrBytes[5]);
          }
        }
        else if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        {
          var addrBytes = nic.GetPhysicalAddress().GetAddressBytes();
          if (addrBytes.Length == 6)
            wifiMac = String.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", addrBytes[0], addrBytes[1], addrBytes[2], addrBytes[3], addrBytes[4], addrBytes[5]);
        }
      }

      return new Tuple<string, string>(lanMac, wifiMac);
    }

    private static string _logDir;
    private static TextWriter _logWriter;
    private static string _machineId;
    private static int _exceptionCount;
    private static string _curLogFilePath;

    private static BlockingCollection<string> _pendingLogItems;
    private static readonly object _queueLock = new object();
    private static Thread _loggerThread;

    /// <summary>
    /// Set once when the type is first used; all session timestamps and the total time are measured
    /// from this value.
    /// </summary>
    private static readonly DateTime _startTimeUtc = DateTime.UtcNow;
  }
}
