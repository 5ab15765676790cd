/*
 * Uploads the tab-separated log files of a directory to the client logs service, batched by level.
 * Each *.log file is renamed to a .Using name and checked by IsValidLog. UploadtheLogFileData then
 * sorts its lines into four lists through AddToLogList and flushes them with DoUpload. The lists
 * are created once per UploadAll or UploadAll2 call and passed to every file, so lines left over
 * after a failed upload go out with the next file's batch.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.ServiceModel;

using SOLROTIA.Logging.ClientLogsService;

namespace SOLROTIA.Logging
{
  public static class UploadLogs
  {
    private const char TAB = '\t';
    private const int LOGLEVEL_POSITION = 1;

    /// <summary>
    /// Returns the .Using paths of files that failed validation. Afterwards every file left in
    /// logPath is deleted whatever its extension, including rejected files and files whose upload
    /// threw, so none is retried later.
    /// </summary>
    public static Collection<string> UploadAll(string machineStorageName, string password, string logPath)
    {
      Collection<string> failedFileList = new Collection<string>();

      List<LogInfo> infoList = new List<LogInfo>();
      List<LogWarn> warnList = new List<LogWarn>();
      List<LogError> errorList = new List<LogError>();
      List<LogFatal> fatalList = new List<LogFatal>();

      foreach (string logFile in Directory.GetFiles(logPath, "*.log"))
      {
        // An empty result means the rename failed; that file is neither uploaded nor listed as
        // failed.
        string file = MakeUsingFile(logFile);

        if (!string.IsNullOrEmpty(file))
        {
          if (IsValidLog(file))
            UploadtheLogFileData(machineStorageName, password, infoList, warnList, errorList, fatalList, file);
          else
            failedFileList.Add(file);

          Thread.Sleep(421);
        }
      }

      // delete all the remaining files
      foreach (string invalidLogFile in Directory.GetFiles(logPath))
      {
        try { File.Delete(invalidLogFile); }
        catch { }
      }

      return failedFileList;
    }

    /// <summary>
    /// Like UploadAll, but returns the original .log paths of files whose final DoUpload succeeded,
    /// and deletes no leftover files.
    /// </summary>
    public static Collection<string> UploadAll2(string machineStorageName, string password, string logPath)
    {
      Collection<string> successfulUploadFileList = new Collection<string>();

      List<LogInfo> infoList = new List<LogInfo>();
      List<LogWarn> warnList = new List<LogWarn>();
      List<LogError> errorList = new List<LogError>();
      List<LogFatal> fatalList = new List<LogFatal>();

      foreach (string logFile in Directory.GetFiles(logPath, "*.log"))
      {
        string file = MakeUsingFile(logFile);

        if (!string.IsNullOrEmpty(file))
        {
          if (IsValidLog(file) && UploadtheLogFileData(machineStorageName, password, infoList, warnList, errorList, fatalList, file))
            successfulUploadFileList.Add(logFile);

          Thread.Sleep(421);
        }
      }

      return successfulUploadFileList;
    }

    /// <summary>
    /// Reads the file line by line and flushes the lists whenever they hold more than 100 entries,
    /// then once more at the end. The result reflects only that last DoUpload. An exception from
    /// DoUpload skips deleting the file and is logged by the last catch, so the method returns
    /// false.
    /// </summary>
    private static bool UploadtheLogFileData(string machineStorageName, string password, List<LogInfo> infoList, List<LogWarn> warnList, List<LogError> errorList, List<LogFatal> fatalList, string logPath)
    {
      bool uploaded = false;

      try
      {
        using (TextReader reader = File.OpenText(logPath))
        {
          string input;

          while ((input = reader.ReadLine()) != null)
          {
            try
            {
              AddToLogList(infoList, warnList, errorList, fatalList, input);

              // The count is checked after adding, so a batch goes out when the 101st entry
              // arrives, followed by a 2211 ms pause.
              if (infoList.Count + warnList.Count + errorList.Count + fatalList.Count > 100)
              {
                uploaded = DoUpload(machineStorageName, password, infoList, warnList, errorList, fatalList);
                Thread.Sleep(2211);
              }
            }
            catch (ArgumentException)
            { }
            catch (NullReferenceException)
            { }
            catch (FormatException e)
            {
              LANVADEXLogger.Error(LogKey.Logger, "Error uploading Logs", e);
            }
          }
          // Sends whatever remains; with all four lists empty it still opens a client and returns
          // true.
          uploaded = DoUpload(machineStorageName, password, infoList, warnList, errorList, fatalList);
        }

        try
        {
          if (File.Exists(logPath))
            File.Delete(logPath);
        }
        catch (Exception) { }
      }
      catch (UnauthorizedAccessException)
      { }
      catch (ArgumentException)
      { }
      catch (IOException)
      { }
      catch (NotSupportedException)
      { }
      catch (Exception e)
      {
        LANVADEXLogger.Error(LogKey.Logger, "Error uploading Logs", e);
      }
      return uploaded;
    }

    /// <summary>
    /// Adds the line to the list for its level, but only when that level is at or above
    /// LANVADEXLogger.LogLevelToReport. Trace and Debug lines are never added.
    /// </summary>
    private static void AddToLogList(List<LogInfo> infoList, List<LogWarn> warnList, List<LogError> errorList, List<LogFatal> fatalList, string input)
    {
      if (infoList == null)
        throw new ArgumentNullException("infoList");

      if (warnList == null)
        throw new ArgumentNullException("warnList");

      if (errorList == null)
        throw new ArgumentNullException("errorList");

      if (fatalList == null)
        throw new ArgumentNullException("fatalList");

      if (String.IsNullOrEmpty(input))
        throw new ArgumentException("Invalid parameter", "input");

      try
      {
        NLog.LogLevel level = GetLogLevel(input);

        // LogLevelToReport is compared with NLog ordinals (Info 2, Warn 3, Error 4, Fatal 5); for
        // example, with LogLevelToReport 3 an Info line is dropped and an Error line goes to
        // errorList.
        if (LANVADEXLogger.LogLevelToReport <= NLog.LogLevel.Info.Ordinal && NLog.LogLevel.Info.Equals(level))
          infoList.Add(new LogInfo(input));
        else if (LANVADEXLogger.LogLevelToReport <= NLog.LogLevel.Warn.Ordinal && NLog.LogLevel.Warn.Equals(level))
          warnList.Add(new LogWarn(input));
        else if (LANVADEXLogger.LogLevelToReport <= NLog.LogLevel.Error.Ordinal && NLog.LogLevel.Error.Equals(level))
          errorList.Add(new LogError(input));
        else if (LANVADEXLogger.LogLevelToReport <= NLog.LogLevel.Fatal.Ordinal && NLog.LogLevel.Fatal.Equals(level))
          fatalList.Add(new LogFatal(input));
      }
      catch (FormatException e)
      {
        throw e;
      }
    }

    /// <summary>
    /// Opens a new client at GetAddress, using the machine storage name and password as
    /// credentials, and sends each non-empty list in the order Info, Warn, Error, Fatal. Each list
    /// is cleared only after its own call returns, so if a later call fails, the lists not yet sent
    /// keep their entries for the next attempt. Returns true only when every call succeeds;
    /// failures propagate.
    /// </summary>
    private static bool DoUpload(string machineStorageName, string password, List<LogInfo> infoList, List<LogWarn> warnList, List<LogError> errorList, List<LogFatal> fatalList)
    {
      bool uploaded = false;
      LANVADEXLogger.Debug(LogKey.Logger, "Uploading logs");

      ClientLogsClient clientLogsSvc = null;
      try
      {
        clientLogsSvc = new ClientLogsClient(new ClientLogsBinding(), new EndpointAddress(GetAddress()));
        clientLogsSvc.ClientCredentials.UserName.UserName = machineStorageName.ToString();
        clientLogsSvc.ClientCredentials.UserName.Password = password;

        if (infoList.Count > 0)
        {
          clientLogsSvc.LogInfo(infoList.ToArray());
          infoList.Clear();
        }
        if (warnList.Count > 0)
        {
          clientLogsSvc.LogWarn(warnList.ToArray());
          warnList.Clear();
        }
        if (errorList.Count > 0)
        {
          clientLogsSvc.LogError(errorList.ToArray());
          errorList.Clear();
        }
        if (fatalList.Count > 0)
        {
          clientLogsSvc.LogFatal(fatalList.ToArray());
          fatalList.Clear();
        }
        uploaded = true;
        LANVADEXLogger.Debug(LogKey.Logger, "Logs uploaded.");
      }
      catch (CommunicationException e)
      {
        throw e;
      }
      finally
      {
        if (clientLogsSvc != null)
        {
          try
          {
            // A faulted channel cannot be closed cleanly, so it is aborted; if Close itself
            // throws, the client is aborted instead.
            if (clientLogsSvc.State != CommunicationState.Faulted)
              clientLogsSvc.Close();
            else
              clientLogsSvc.Abort();
          }
          catch
          {
            // in case of problem with service proxy, let it get garbage collected
            clientLogsSvc.Abort();
          }
        }
      }

      return uploaded;
    }

    /// <summary>
    /// Returns the level named in the second tab-separated field, so a line whose second field is
    /// Warn gives LogLevel.Warn. NLog throws ArgumentException for an unknown name, and a line with
    /// no tab has no field at index 1, which is why IsValidLog runs first.
    /// </summary>
    private static NLog.LogLevel GetLogLevel(string input)
    {
      if (String.IsNullOrEmpty(input))
        throw new ArgumentNullException("input");

      string[] parts = input.Split(TAB);

      if (parts.Length == 0)
        throw new InvalidOperationException("not enough parts in input string");

      return NLog.LogLevel.FromString(parts[LOGLEVEL_POSITION]);
    }

    /// <summary>
    /// A file is valid only if every line splits into exactly six tab-separated fields and its
    /// second field names an NLog level. An empty file counts as valid, and any error opening or
    /// reading the file makes it invalid.
    /// </summary>
    private static bool IsValidLog(string path)
    {
      bool validLog = true;

      try
      {
        using (TextReader reader = File.OpenText(path))
        {
          string input;

          while ((input = reader.ReadLine()) != null)
          {
            if (input.Split(TAB).Length != 6)
            {
              validLog = false;
              break;
            }

            try
            {
              GetLogLevel(input);
            }
            catch (ArgumentException)
            {
              validLog = false;
              break;
            }
          }
        }
      }
      catch (UnauthorizedAccessException)
      { validLog = false; }
      catch (ArgumentException)
      { validLog = false; }
      catch (IOException)
      { validLog = false; }
      catch (NotSupportedException)
      { validLog = false; }

      return validLog;
    }

    /// <summary>
    /// If a .Using file already exists or the source is gone, nothing is moved but the .Using path
    /// is still returned; only a failed move returns an empty string.
    /// </summary>
    private static string MakeUsingFile(string oldFilePath)
    {
      string newFilePath = oldFilePath + ".Using";

      if (File.Exists(oldFilePath) && !File.Exists(newFilePath))
      {
        try { File.Move(oldFilePath, newFilePath); }
        catch (IOException)
        { newFilePath = ""; }
        catch (ArgumentException)
        { newFilePath = ""; }
        catch (NotSupportedException)
        { newFilePath = ""; }
        catch (UnauthorizedAccessException)
        { newFilePath = ""; }
      }
      return newFilePath;
    }

    public static string GetAddress()
    {
      return SOLROTIA.ControlServer.ProxyWrapper.ProxyHelper.ClientLogsAddress;
    }
  }
}
