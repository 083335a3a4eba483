using System;
using System.IO;
using System.Windows.Forms;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class implements a file search on the specified path.
    /// </summary>
    public class FileSearch
    {
        /// <summary>
        /// A wildcard search pattern to apply to the search.
        /// </summary>
        public string SearchFilter;

        /// <summary>
        /// Setting this property to true will terminate the search.
        /// </summary>
        public bool Stop;

        /// <summary>
        /// Multicast delegate that stays null while nobody is subscribed, and DirSearch then does
        /// nothing at all.
        /// </summary>
        protected FileFoundDelegate filefound;

        /// <summary>
        /// The default constructor - we've got to have one for this guy.
        /// </summary>
        public FileSearch()
        {
            SearchFilter = "*.*";               // Set the default filter to get everything.
        }

        /// <summary>
        /// Add a callback for each file found.
        /// </summary>
        /// <param name="newReporter"></param>
        public virtual void AddFileFoundDelegate(FileFoundDelegate newReporter)
        {
            filefound += newReporter;
        }

        /// <summary>
        /// Remove the callback.
        /// </summary>
        /// <param name="oldReporter"></param>
            public void RemoveFileFoundDelegate(FileFoundDelegate oldReporter)
        {
            filefound -= oldReporter;
        }

        /// <summary>
        /// Get the list of files in a specified start path, one folder at a time; a folder that
        /// cannot be read is skipped.
        /// </summary>
        /// <param name="sDir"></param>
        public virtual void DirSearch(string sDir)
        {
            // Without subscribers the tree is never walked, so no folder is read.
            if (filefound != null)
            {
                try
                {
                    // Files in a folder are reported before any subfolder is entered, giving a
                    // depth-first order. SearchFilter limits files only; every subfolder is walked
                    // whatever its name.
                    foreach (string file in Directory.EnumerateFiles(sDir, SearchFilter))
                    {
                        // Stop is checked before each file and each subfolder, so a handler, or a
                        // UI event run by DoEvents, can end the search. Each nested call sees the
                        // same flag and unwinds.
                        if (Stop)
                            break;

                        // Notify the client that we have found a file to operate on.
                        filefound(file);

                        // Process pending messages so the caller doesn't go non-responsive.
                        Application.DoEvents();
                    }

                    foreach (string subDir in Directory.EnumerateDirectories(sDir))
                    {
                        if (Stop)
                            break;

                        // Each level catches its own access error, so a denied subfolder is
                        // skipped while its siblings continue.
                        DirSearch(subDir);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Once access is denied partway through a folder, the rest of that folder and
                    // its subfolders are skipped too. Other exceptions, including those thrown by
                    // a handler, reach the caller.
                    TraceIt.Singleton.LogWarn("We are not authorized to access this directory: {0}", sDir);
                }
            }
        }
    }
}
