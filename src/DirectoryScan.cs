/*
 * Walks a directory tree, raising MatchFound for each file whose name passes the file filters,
 * Errors for skipped or failing directories, and EndOfScan with that scan's totals and elapsed
 * time. A scan starts either synchronously on the caller's thread or asynchronously on a new named
 * thread. Both paths go through ScanForMatchingFiles, which resets the counters, times the
 * recursive ScanDirectory and calls FireEndOfScanEvent in its finally block. The scanInProgress
 * flag rejects a second start and freezes the filter properties while a scan runs. Setting
 * StopScan from another thread makes the recursion break out at its next file or subdirectory
 * check.
 */
namespace Telderix.Applications.Common
{
  public class DirectoryScan
  {
    /// <summary>
    /// Set by both start methods and cleared only in the finally block of ScanForMatchingFiles;
    /// while it is true, new starts return false and filter assignments are ignored.
    /// </summary>
    private bool scanInProgress;
    private IntervalTimer interval;
    private System.Collections.Generic.IEnumerable<string> regExfileNameFilters;
    private System.Collections.Generic.IEnumerable<string> regExDirectoryNameFilters;
    private System.Threading.Thread directoryScanThread;
    /// <summary>
    /// Totals are reset when a scan starts, so each EndOfScan reports that scan's counts.
    /// </summary>
    private int totalFilesFound = 0;
    private int totalFilesMatched = 0;
    private int totalDirectoriesFound = 0;
    private int totalDirectoriesSkipped = 0;
    private int totalErrors = 0;
    public delegate void MatchFoundDelegate(string fileNamePath);
    public event MatchFoundDelegate MatchFound;
    public delegate void ErrorsDelegate(string directoryNamePath, string errorText);
    public event ErrorsDelegate Errors;
    public delegate void EndOfScanDelegate(string directoryNamePath, string duration, int totalFilesFound, int totalFilesMatched, int totalDirectoriesFound, int totalDirectoriesSkipped, int totalErrors);
    public event EndOfScanDelegate EndOfScan;
    private string directoryName;
    /// <summary>
    /// Read through StopScan between files and between subdirectories; because every level checks
    /// it, a true value unwinds the whole recursion without raising an exception.
    /// </summary>
    private bool stopScan = false;
    private bool scanSubDirectories = true;

    public string DirectoryName
    {
      get { return directoryName; }
    }
    public bool StopScan
    {
      get
      {
        return stopScan;
      }
      set
      {
        stopScan = value;
        // The log entry is written only while a scan runs; the flag is stored either way.
        if (stopScan && scanInProgress)
          TraceIt.Singleton.LogInfo("Stopping scan of {0}", directoryName);
      }
    }
    public bool ScanSubDirectories
    {
      get { return scanSubDirectories; }
      set { scanSubDirectories = value; }
    }
    public System.Collections.Generic.IEnumerable<string> RegExFileNameFilters
    {
      get { return regExfileNameFilters; }
      set
      {
        // An assignment made during a scan is dropped rather than queued, so the running scan
        // keeps the filter set it started with.
        if (scanInProgress)
          return;
        regExfileNameFilters = value;
      }
    }
    public System.Collections.Generic.IEnumerable<string> RegExDirectoryNameFilters
    {
      get { return regExDirectoryNameFilters; }
      set
      {
        if (scanInProgress)
          return;
        regExDirectoryNameFilters = value;
      }
    }

    public DirectoryScan()
    {
      // Until a caller assigns its own list, file names are checked against the single pattern
      // "."; directory filters start null, so no subdirectory is skipped by name.
      regExfileNameFilters = new[] { "." }; 
    }

    public bool ScanForMatchingFilesSynchronously(string directoryNamePath)
    {
      var started = true;
      // Returns false without scanning when a scan is already running, the path is null or the
      // directory does not exist; otherwise it blocks until the whole tree is scanned and
      // EndOfScan has fired, then returns true.
      if (!scanInProgress && (directoryNamePath != null) && System.IO.Directory.Exists(directoryNamePath))
      {
        stopScan = false;                                                                    // on startup make sure we aren't going to stop!
        scanInProgress = true;
        directoryName = directoryNamePath;
        ScanForMatchingFiles(directoryNamePath);
      }
      else
        started = false;
      return started;
    }
    public bool ScanForMatchingFilesAsynchronously(string directoryNamePath)
    {
      var scanStarted = true;
      if (!scanInProgress && (directoryNamePath != null) && System.IO.Directory.Exists(directoryNamePath))
      {
        stopScan = false;                                                                     // on startup make sure we aren't going to stop!
        scanInProgress = true;
        directoryName = directoryNamePath;
        // ScanForMatchingFiles takes an object so it fits the ParameterizedThreadStart signature,
        // and the path is handed over through Start.
        directoryScanThread = new System.Threading.Thread(ScanForMatchingFiles);            // kick off scan in a separate thread
        directoryScanThread.Name = $"Directory Scan: {directoryNamePath}";                  // name our thread so we can monitor it
        directoryScanThread.Start(directoryNamePath);
      }
      else
        scanStarted = false;
      // True means only that the thread was started; results arrive later through the events,
      // raised on the scan thread.
      return scanStarted;
    }
    private void ScanForMatchingFiles(object o)                                                             // created in case we need to start it from inside a thread
    {
      var directoryNamePath = o.ToString();
      totalFilesFound = totalFilesMatched = totalDirectoriesFound = totalDirectoriesSkipped = totalErrors = 0;
      try
      {
        TraceIt.Singleton.LogInfo("Scanning {0}", directoryNamePath);
        var directory = new System.IO.DirectoryInfo(directoryNamePath);
        interval = new IntervalTimer();
        ScanDirectory(directory);
         interval.Stop();
      }
      catch (System.Exception ex)
      {
        // ScanDirectory catches its own exceptions, so this handler sees failures from the setup
        // steps around it, such as building the DirectoryInfo.
        totalErrors++;
        TraceIt.Singleton.LogError("We Encountered a problem scanning {0}. Description: {1}", directoryNamePath, ex);
        FireErrorEvent(directoryNamePath, ex.Message);
      }
      finally
      {
        // The flag is cleared before EndOfScan fires, so a handler can start a new scan from
        // inside that event.
        scanInProgress = false;
        FireEndOfScanEvent(interval.ToString());
      }
    }
    private void ScanDirectory(System.IO.DirectoryInfo directory)
    {
      try
      {
        // GetFiles lists only this directory, and recursion handles deeper levels; an
        // UnauthorizedAccessException here or in GetDirectories skips the whole directory.
        var files = directory.GetFiles();
        foreach (var file in files)                                                               // go through each file in current directory
        {
          if (StopScan)                                                                           // allow the scan to be stopped from another thread
            break;
          totalFilesFound++;
          if (file.Attributes != System.IO.FileAttributes.Directory)
          {
            if (file.Name.MatchesRegExFilter(regExfileNameFilters, true))                                               // check file against our regular expression match list
            {
              FireMatchFoundEvent(file.FullName);
              totalFilesMatched++;
            }
          }
        }
        // Subdirectories are visited only after all files of the current directory, so each
        // directory's own matches are reported before those of its children.
        if (!StopScan)
        {
          if (scanSubDirectories)                                                                     // ok now lets go do each subdirectories
          {
            var directories = directory.GetDirectories();
            foreach(var subdirectory in directories)
            {
              if (StopScan)                                                                           // allow the scan to be stopped from another thread
                break;
              totalDirectoriesFound++;
              // The bit test keeps reparse points out of the walk; since totalDirectoriesFound was
              // already incremented, such a directory counts as both found and skipped, and Errors
              // fires even though nothing failed.
              if ((subdirectory.Attributes & System.IO.FileAttributes.ReparsePoint)== System.IO.FileAttributes.ReparsePoint)        // ignore any reparse points
              {
                totalDirectoriesSkipped++;
                FireErrorEvent(subdirectory.FullName, $"Skipping reparse point: {subdirectory.FullName}");
                TraceIt.Singleton.LogWarn("Skipping ReparsePoint: {0}", subdirectory.FullName);
              }
              else
              {
                 if (regExDirectoryNameFilters != null)
                 {
                  // The name is lowercased before it is matched against the directory filters; a
                  // match counts the directory as skipped, raises Errors and moves on to the next
                  // sibling without descending.
                  if (subdirectory.Name.ToLower().MatchesRegExFilter(regExDirectoryNameFilters, true))
                  {
                    totalDirectoriesSkipped++;
                    FireErrorEvent(subdirectory.FullName, $"Directory {subdirectory.Name} is in the skipped directory list and won't be processed: {subdirectory.Name}");
                    TraceIt.Singleton.LogInfo("Directory {0} is in the skipped directory list and won't be processed", subdirectory.Name);
                    continue;
                  }
                }
                // Recursion depth follows tree depth, and each call has its own try, so a failure
                // in one subdirectory is counted and reported without ending the scan of its
                // siblings.
                ScanDirectory(subdirectory);
              }
            }
          }
        }
      }
      catch (System.UnauthorizedAccessException)
      {
        // A directory that denies access counts as skipped rather than as an error.
        totalDirectoriesSkipped++;
        TraceIt.Singleton.LogWarn("We are not authorized to access this directory: {0}", directory.FullName);
        FireErrorEvent(directory.FullName, "We are not authorized to access this directory");
      }
      catch (System.Exception ex)
      {
        totalErrors++;
        TraceIt.Singleton.LogError("We Encountered a problem scanning {0}. Description: {1}", directory.FullName, ex.Message);
        FireErrorEvent(directory.Name, ex.Message);
      }
    }

    private void FireMatchFoundEvent(string fileNamePath)
    {
      // Handlers run synchronously on the scanning thread, so a slow handler slows the scan; with
      // no subscribers nothing is raised.
      MatchFound?.Invoke(fileNamePath);
    }
    private void FireErrorEvent(string directoryNamePath, string errorText)
    {
      Errors?.Invoke(directoryNamePath, errorText);
    }
    private void FireEndOfScanEvent(string duration)
    {
      // Reports the directoryName set at start, together with the counters accumulated across the
      // whole recursion.
      EndOfScan?.Invoke(directoryName, duration, totalFilesFound, totalFilesMatched, totalDirectoriesFound,
        totalDirectoriesSkipped, totalErrors);
    }
  }
}
