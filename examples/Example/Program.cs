using System;
using Telderix.Applications.Common;

namespace Example
{
    /// <summary>
    /// Scans the folder given on the command line, logs each file's MD5 through TraceIt to the
    /// console, prints the scan's totals, and shuts TraceIt down so that the process can end.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe <folder>");
                return 2;
            }

            TraceIt.TraceToFile = false;
            TraceIt.TraceToConsole = true;

            DirectoryScan scan = new DirectoryScan();
            scan.MatchFound += fileNamePath => TraceIt.Singleton.LogInfo("MD5 {0} {1}", HashIt.GetHash(fileNamePath), fileNamePath);
            scan.EndOfScan += (folder, duration, filesFound, filesMatched, directoriesFound, directoriesSkipped, errors) =>
                Console.WriteLine("{0}: {1} files found, {2} matched, {3} folders found, {4} skipped, {5} errors in {6}",
                    folder, filesFound, filesMatched, directoriesFound, directoriesSkipped, errors, duration);

            bool started = scan.ScanForMatchingFilesSynchronously(args[0]);
            TraceIt.Singleton.Shutdown();
            return started ? 0 : 1;
        }
    }
}
