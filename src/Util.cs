/*
 * Static helpers for file and directory work (attributes, copying, moving, deleting,
 * write-permission checks), HTTP downloads to disk, image sizes, a single-instance check, SQL
 * error logging, ClickOnce update prompts, size formatting, OS and drive details, and reading
 * fields from an XML request. Many methods catch their own exceptions, log them through
 * TraceIt.Singleton and report failure as false, null, zero or a fixed string instead of throwing.
 * Their log lines name the outside method that called in, which GetCaller finds by walking the
 * stack past System and Util frames. Some helpers build on others: CopyFile and GetFileFromUrl
 * create the destination folder with CreateDirectoryIfRequired, MoveDirectory falls back on
 * CopyDirectory, and the drive summary formats sizes with FormatDataSize, whose tables are indexed
 * by the DataSize enum. The class keeps no fields, so calls share no state beyond the logger.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Collections;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;
using System.Net;
using System.Security.Principal;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.Net.Security;
using System.Security.AccessControl;
using SystemPath = System.IO.Path;
using System.Deployment.Application;

namespace Telderix.Applications.Common
{
    public static class Util
    {
        public static bool CanReadFile(string fileNamePath)
        {
            bool YourAccountHasAccess = true;
            DirectorySecurity acl = Directory.GetAccessControl(fileNamePath);
            // Reads the directory ACL for the given path, including inherited rules, with
            // identities translated to NTAccount names, and writes each rule's identity and
            // Allow/Deny type to the console.
            foreach (AccessRule ar in acl.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
            {
                Console.WriteLine("Identity = {0}; Access = {1}",ar.IdentityReference.Value, ar.AccessControlType);
            }
            return YourAccountHasAccess;
        }

        /// <summary>
        /// Answers whether the current Windows user can write to FilePath. The result comes only
        /// from ACL entries that carry any write bit and whose identity is a role the user holds.
        /// Any exception, such as a missing parent directory or an identity that cannot be
        /// translated, yields false.
        /// </summary>
        public static bool ListPermissions(string FilePath, string[] lines) 
        {
            try
            {
                List<string> readLines = new List<string>();
                
                // Get the access control security for the file
                FileSystemSecurity security;
                // An existing file is judged by its own ACL. For a path that does not exist yet,
                // the parent directory's ACL is used, which answers whether the file could be
                // created there.
                if (File.Exists(FilePath)){
                    security = File.GetAccessControl(FilePath);
                }
                else{
                   security = Directory.GetAccessControl(Path.GetDirectoryName(FilePath));
                }
                

                // Get the access control rules for the file
                var accessRules = security.GetAccessRules(true, true, typeof(NTAccount));

                // Determine if the current account can open the file for writing
                var winPrinciple = new WindowsPrincipal(WindowsIdentity.GetCurrent());

                // Check for contradictory security entries
                bool FoundMatch = false;
                // A matching Deny rule returns false at once, even when a matching Allow came
                // earlier in the list, because an Allow only sets FoundMatch and the loop keeps
                // going. For example, Allow for Users and then Deny for Everyone gives false for a
                // member of both.
                foreach (FileSystemAccessRule acl in accessRules)
                {
                    readLines.Add(string.Format("FileSystemAccessRule: {0}", acl.IdentityReference.Value));
                    readLines.Add(string.Format("AccessControlType: {0}", (acl.AccessControlType == AccessControlType.Allow) ? "Allow" : "Deny"));
                    // Identity check
                    if ((acl.FileSystemRights & System.Security.AccessControl.FileSystemRights.Write) != 0)
                    {
                        // Identities that stay as raw SID strings because they could not be mapped
                        // to account names are checked through a SecurityIdentifier. Either way, a
                        // rule for a group or account the user is not in is skipped by continue.
                        if (acl.IdentityReference.Value.StartsWith("S-1-"))
                        {
                            // A SID used as an identity, uggh...
                            
                            var sid = new SecurityIdentifier(acl.IdentityReference.Value);
                            
                            if (!winPrinciple.IsInRole(sid))
                                continue;

                        }
                        else if (!winPrinciple.IsInRole(acl.IdentityReference.Value))
                            continue;

                        // Access check
                        if (acl.AccessControlType == AccessControlType.Deny)
                            return false;
                        else if (acl.AccessControlType == AccessControlType.Allow)
                            FoundMatch = true;
                    }
                }
                // Returns true only if at least one matching Allow write rule was seen and no
                // matching Deny was seen. An empty rule list or rules for other identities give
                // false.
                return FoundMatch;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Deletes the files in the directory, then the subdirectories when recurse is true, then
        /// the directory itself. A directory that does not exist returns false without logging.
        /// </summary>
        public static bool DeleteDirectoryAndFiles( string directory, bool recurse)
        {
            bool isOk = true;
            try
            {
                if (!Directory.Exists(directory)) return false;

                string[] files = Directory.GetFiles(directory);
                foreach (var fileToBeDeleted in files)
                {
                    // File.Delete throws on a read-only file, so the catch is reached with some
                    // files already gone. Callers can clear the flag first with
                    // TurnOffReadOnlyFlag.
                    File.Delete(fileToBeDeleted);
                }

                if (recurse && Directory.GetDirectories(directory).Length > 0)
                {
                    foreach (var Dir in Directory.GetDirectories(directory))
                    {
                        // The result of each nested call is ignored. A nested failure is logged
                        // inside that call and then surfaces here when the final Directory.Delete
                        // finds the directory not empty.
                        Util.DeleteDirectoryAndFiles(Dir, true);
                    }
                }

                // This is a non-recursive delete, so with recurse false any remaining subdirectory
                // makes it throw. The method then logs and returns false after the top-level files
                // are already deleted.
                Directory.Delete(directory);
            }
            catch (Exception ex)
            {
                isOk = false;
                TraceIt.Singleton.LogError("Caller {0} {1}", GetCaller(), ShowAllExceptions(ex, false));
            }

            return isOk;
        }

        /// <summary>
        /// With no inner exception, returns the message or the full ToString text unchanged.
        /// Otherwise it numbers every exception in the chain, outermost first, e.g. outer "A" with
        /// inner "B" and messageOnly true gives "(1) A (2) B " with a trailing space.
        /// </summary>
        public static string ShowAllExceptions(Exception ex, bool messageOnly = false)
        {
            if (ex.InnerException == null)
            {
                return (messageOnly) ? ex.Message : ex.ToString();
            }

            StringBuilder sbException = new StringBuilder();
            int count = 1;
            // The loop reassigns the parameter, so after it ex no longer refers to the exception
            // that was passed in.
            do
            {
                sbException.AppendFormat("({0}) {1} ", count++, (messageOnly) ? ex.Message : ex.ToString());
                ex = ex.InnerException;
            }
            while (ex != null);

            return sbException.ToString();
        }

        /// <summary>
        /// Clears all the 'readonly' attributes for all the files in the directory.
        /// </summary>
        /// <param name="directoryNamePath"></param>
        /// <param name="recurse"></param>
        /// <returns></returns>
        public static bool TurnOffReadOnlyFlag(string directoryNamePath, bool recurse)
        {
            bool isOk = false;
            bool subdirectoriesOk = true;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryNamePath);
                // The AND with the inverted flag clears only ReadOnly and keeps every other
                // attribute bit. A failure on any file jumps to the catch, leaving later files in
                // this directory unchanged and returning false.
                directoryInfo.GetFiles().ForEach(file => file.Attributes = file.Attributes & ~FileAttributes.ReadOnly);
                if (recurse)
                {
                    // The compound &= always evaluates the recursive call, so every subdirectory
                    // is processed even after an earlier one failed. Any false result makes the
                    // whole call return false.
                    directoryInfo.GetDirectories().ForEach(d => subdirectoriesOk &= TurnOffReadOnlyFlag(d.FullName, true));
                }

                isOk = subdirectoriesOk;
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Caller {0} We failed to turn off the read-only attribute of one of the files. Description: {1}", GetCaller(), ex.Message);
            }

            return isOk;
        }

        /// <summary>
        /// Clears the 'readonly' attribute for the one file.
        /// </summary>
        /// <param name="fileNamePath"></param>
        /// <returns></returns>
        public static bool TurnOffReadOnlyFlag(string fileNamePath)
        {
            bool isOk = false;
            try
            {
                FileInfo fileInfo = new FileInfo(fileNamePath);
                // Reading Attributes on a path that does not exist throws, so a missing file is
                // logged and reported as false.
                fileInfo.Attributes = fileInfo.Attributes & ~FileAttributes.ReadOnly;
                isOk = true;
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Caller {0} We failed to turn off the read-only attribute of {1}. Description: {2}", GetCaller(), fileNamePath, ex.Message);
            }

            return isOk;
        }

        /// <summary>
        /// Both outputs are set to zero first, so on any false return the caller sees a height and
        /// width of 0.
        /// </summary>
        public static bool GetImageHeightAndWidth(string fileNamePath, out int height, out int width)
        {
            bool isOk = false;
            height = width = 0;

            try
            {
                // The extension is lower-cased, so ".JPG" matches as well. Any other extension
                // returns false without writing to the log.
                string extension = Path.GetExtension(fileNamePath).ToLower();

                // We only deal with JPEG, GIF, PNG, BMP and TIFF files.
                if (".jpg" == extension || ".jpeg" == extension || ".gif" == extension || ".png" == extension 
                    || ".bmp" == extension || ".tif" == extension || ".tiff" == extension)
                {
                    // Image.FromFile decodes the whole file. The using block disposes it so the
                    // file is released as soon as the two sizes are read.
                    using (Image image = Image.FromFile(fileNamePath))
                    {
                        height = image.Height;
                        width = image.Width;
                        isOk = true;
                    } // End of using.
                } // End of if statement.
            } // End of try block.
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Caller {0} We encountered a problem getting height and width details for file {1}. Description: {2}", GetCaller(), fileNamePath, ShowAllExceptions(ex, false));
            } // End of catch block.

            return isOk;
        }

        /// <summary>
        /// Returns false for a missing source, an existing destination when overwrite is false
        /// (File.Copy throws IOException), or a destination folder that cannot be created. Each of
        /// these is logged.
        /// </summary>
        public static bool CopyFile(string inputFileNamePath, string outputFileNamePath, bool overwrite)
        {
            bool isOk = true;

            try
            {
                // The copy is skipped, and false returned, when the destination has no directory
                // part or the folder cannot be created.
                if (CreateDirectoryIfRequired(Path.GetDirectoryName(outputFileNamePath)))
                {
                    File.Copy(inputFileNamePath, outputFileNamePath, overwrite);
                    TraceIt.Singleton.LogInfo("Copied file {0} to {1}", inputFileNamePath, outputFileNamePath);
                }
                else
                {
                    isOk = false;
                }
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException is caught before the general handler so a vanished source
                // gets its own log message.
                TraceIt.Singleton.LogError("Unable to copy file {0} as it no longer exists.", inputFileNamePath);
                isOk = false;
            }
            catch (Exception ex)
            {
                // Means we have been unable to copy file.
                TraceIt.Singleton.LogError("We encountered a problem copying file {0} to {1}. Description: {2}", inputFileNamePath, outputFileNamePath,
                        ShowAllExceptions(ex, false));
                isOk = false;
            }
            return isOk;
        }

        public static bool DeleteFile(string fileNamePath)
        {
            bool isOk = true;

            try
            {
                // A file that is already absent counts as success and returns true. Only an
                // exception from File.Delete, for example on a read-only or locked file, returns
                // false.
                if (File.Exists(fileNamePath))
                {
                    File.Delete(fileNamePath);
                }
            }
            catch (Exception ex)
            {
                isOk = false;
                TraceIt.Singleton.LogError("We failed to delete '{0}'. Reason: {1}", fileNamePath, ex.Message);
            }

            return isOk;
        }

        /// <summary>
        /// Returns true when the directory already exists or has just been created. Null or empty
        /// input logs an error and returns false.
        /// </summary>
        public static bool CreateDirectoryIfRequired(string directoryName)
        {
            bool isOk = true;
            try
            {
                if (!string.IsNullOrEmpty(directoryName))
                {
                    if (!Directory.Exists(directoryName))
                    {
                        TraceIt.Singleton.LogInfo("Creating directory: {0}", directoryName);
                        // CreateDirectory also creates every missing parent folder along the path.
                        Directory.CreateDirectory(directoryName);
                    } // End of if statement.
                }
                else
                {
                    TraceIt.Singleton.LogError("No directory name was passed.");
                    isOk = false;
                }
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Caller {0} Failed to create directory {1}. Reason: {2}", GetCaller(), directoryName, ex.Message);
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// This will attempt to move a directory and its sub directories from one location to another, even if they are on different drives.
        /// </summary>
        /// <param name="source">Directory to move.</param>
        /// <param name="target">Where to move the directory to.</param>
        public static bool MoveDirectory(DirectoryInfo source, DirectoryInfo target)
        {
            bool isOk = true;
            // When the target already exists, the source is merged into it. Files with the same
            // relative path are overwritten, and the source tree is then deleted.
            if (target.Exists)
            {
                // Target already exists so just move them and ignore any error you may get.
                try
                {
                    Util.CopyDirectory(source, target);
                    // The recursive delete runs only after CopyDirectory finished without
                    // throwing, so a failed copy leaves the source in place.
                    Directory.Delete(source.FullName, true);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("We failed to move {0} to {1}. Reason: {2}", source.FullName, target.FullName, ex.Message);
                    isOk = false;
                }
            }
            else
            {
                // Attempt to move first, if not, copy.
                bool tryCopying = false;
                try
                {
                    // Make sure the destination parent folders exist.
                    Directory.CreateDirectory(target.Parent.FullName);
                    // Directory.Move throws IOException when source and target are on different
                    // volumes, and that case leads to the copy-and-delete path below. A root
                    // target has no Parent, so it ends in the general catch instead.
                    Directory.Move(source.FullName, target.FullName);
                }
                catch (IOException)
                {
                    // Any IOException sets this flag, not only a cross-volume one. A missing
                    // source or a locked file is therefore retried as a copy, which fails again
                    // and is logged there.
                    tryCopying = true;
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("We failed to move {0} to {1}. Reason: {2}", source.FullName, target.FullName, ex.Message);
                    isOk = false;
                }

                if (tryCopying)
                {
                    try
                    {
                        // Copy directory and then remove it.
                        Util.CopyDirectory(source, target);
                        Directory.Delete(source.FullName, true);
                    }
                    catch (Exception ex)
                    {
                        TraceIt.Singleton.LogError("We failed to move {0} to {1}. Reason: {2}", source.FullName, target.FullName, ex.Message);
                        isOk = false;
                    }
                }
            }

            return isOk;
        }

        public static void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
        {
            // Create the directory structure for the target directory.
            foreach (string dirPath in Directory.GetDirectories(source.FullName, "*", SearchOption.AllDirectories))
            {
                // Each source path is mapped by text replacement of the source root with the
                // target root. For example, with source C:\a and target D:\b, C:\a\x\y becomes
                // D:\b\x\y.
                string pathToCreate = dirPath.Replace(source.FullName, target.FullName);
                if (!Directory.Exists(pathToCreate))
                    Directory.CreateDirectory(pathToCreate);
            }

            // Copy *ALL* files, replacing any that already exist.
            foreach (string newPath in Directory.GetFiles(source.FullName, "*.*", SearchOption.AllDirectories))
            {
                // Files at every depth are copied with overwrite true. This method has no catch,
                // so any error stops the copy partway and propagates to the caller.
                File.Copy(newPath, newPath.Replace(source.FullName, target.FullName), true);
            }
        }

        /// <summary>
        /// This method takes the passed URL and downloads it using an HttpWebRequest. The file is downloaded using 5MB blocks to reduce memory footprint.
        /// </summary>
        /// <param name="url">URL of resource to be obtained.</param>
        /// <param name="fileNamePath">Where to save the file on the local machine.</param>
        /// <param name="overwrite">Should an existing file be over-written?</param>
        public static bool GetFileFromUrl(string url, string fileNamePath, bool overwrite)
        {
            bool isOk = false;
            long totalBytes = 0;
            // The buffer is 5,000,000 bytes, and each Read may return fewer bytes than that.
            int blockSize = 5000000;

            try
            {
                // Some basic input validation.
                if (string.IsNullOrEmpty(url))
                {
                    TraceIt.Singleton.LogError("No URL was passed.");
                    return isOk;
                }

                if (string.IsNullOrEmpty(fileNamePath))
                {
                    TraceIt.Singleton.LogError("No file name passed.");
                    return isOk;
                }

                // Create the output directory if need be.
                if (!Util.CreateDirectoryIfRequired(Path.GetDirectoryName(fileNamePath)))
                {
                    return isOk; // Failed to create destination directory.
                }

                // Make sure we are able to overwrite the file.
                if (File.Exists(fileNamePath) && !overwrite)
                {
                    TraceIt.Singleton.LogWarn("Output file {0} already exists and won't be over-written.", fileNamePath);
                    return isOk;
                }

                IntervalTimer intTimer = new IntervalTimer();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Timeout is in milliseconds, so 900000 lets GetResponse wait up to 15 minutes.
                request.Timeout = 900000;
                request.AllowWriteStreamBuffering = false;

                // FileMode.Create truncates an existing file. A failure during the transfer leaves
                // the partly written file on disk and returns false.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(fileNamePath, FileMode.Create))
                {
                    byte[] byteDownloadBuffer = new byte[blockSize];
                    // Only byteSize bytes are written on each pass, because a short read leaves
                    // stale data in the rest of the buffer. A read of 0 ends the stream.
                    int byteSize = responseStream.Read(byteDownloadBuffer, 0, byteDownloadBuffer.Length);
                    while (byteSize > 0)
                    {
                        totalBytes += byteSize;
                        fileStream.Write(byteDownloadBuffer, 0, byteSize);
                        byteSize = responseStream.Read(byteDownloadBuffer, 0, byteDownloadBuffer.Length);
                    }
                }

                intTimer.Stop();
                isOk = true;
                TraceIt.Singleton.LogInfo("It took {0} to download file {1} from {2}. File size is {3} bytes", intTimer, fileNamePath, url, totalBytes.ToString("#,##0"));
            }
            catch (WebException webEx)
            {
                TraceIt.Singleton.LogError("We had a problem creating {0} from {1}. Error: {2}", fileNamePath, url, ShowAllExceptions(webEx, false));
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("We had a problem creating {0} from {1}. Error: {2}", fileNamePath, url, ShowAllExceptions(ex, false));
            }

            return isOk;
        }

        /// <summary>
        /// Checks if the two files have the same content.
        /// </summary>
        /// <param name="fileA"></param>
        /// <param name="fileB"></param>
        /// <returns>True if they have the same content, false otherwise.</returns>
        public static bool FilesHaveTheSameContenet(string fileA, string fileB)
        {
            bool sameContent = false;
            if ( string.IsNullOrEmpty(fileA) || string.IsNullOrEmpty(fileB) )
            {
                throw new ArgumentException("The two required parameters were not passed.");
            }
            // A null result from the comparison is treated as not equal, so the method returns
            // true only on a definite match.
            bool? result = HashIt.IsContentEqual(fileA, fileB);
            if (result.HasValue)
            {
                sameContent = result.Value;
            }

            return sameContent;
        }

        public static bool IsFileLocked(string fileNamePath)
        {
            // Starts as locked, and only a successful open for reading clears it.
            bool isLocked = true;

            if (string.IsNullOrEmpty(fileNamePath))
            {
                throw new ArgumentException("The 'fileNamePath' parameter was not passed.");
            }

            try
            {
                // FileNotFoundException derives from IOException, so a missing file also reports
                // true here. Other errors, such as denied access, are logged and also return true.
                using (File.OpenRead(fileNamePath)) // Open the file for read access
                {
                    isLocked = false;
                }
            }
            catch (IOException)
            {
                // Means the file is still in use by another process.
                TraceIt.Singleton.LogVerbose("Caller {0} The file {1} is still in use by another process.", GetCaller(), fileNamePath);
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex.Message);
            }

            return isLocked;
        }

        public static bool IsFileSizeZero(string fileNamePath)
        {
            bool isZero = false;

            if (string.IsNullOrEmpty(fileNamePath))
            {
                throw new ArgumentException("The 'fileNamePath' parameter was not passed.");
            }

            try
            {
                // A missing file makes Length throw, which is logged as a warning and returns
                // false.
                FileInfo fileInfo = new FileInfo(fileNamePath);
                if (0 == fileInfo.Length)
                {
                    isZero = true;
                }
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogWarn("Encountered an error with {0}. Description: {1}", fileNamePath, ex.Message);
            }

            return isZero;
        }

        public static int? GetFileSize(string fileNamePath)
        {
            int? size = null;

            if (string.IsNullOrEmpty(fileNamePath))
            {
                throw new ArgumentException("The 'fileNamePath' parameter was not passed.");
            }

            try
            {
                // The checked cast throws OverflowException for files above 2,147,483,647 bytes,
                // so those files, like missing ones, give null.
                size = checked((int)(new FileInfo(fileNamePath).Length));
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogWarn("Encountered an error with {0}. Description: {1}", fileNamePath, ex.Message);
            }

            return size;
        }

        /// <summary>
        /// These attribute checks have no catch, so a missing path or denied access throws to the
        /// caller.
        /// </summary>
        public static bool IsReadOnlyFile(string fileNamePath)
        {
            return File.GetAttributes(fileNamePath).HasFlag(FileAttributes.ReadOnly);
        }
        public static bool IsHiddenFile(string fileNamePath)
        {
            return File.GetAttributes(fileNamePath).HasFlag(FileAttributes.Hidden);
        }
        public static bool IsSparseFile(string fileNamePath)
        {
            return File.GetAttributes(fileNamePath).HasFlag(FileAttributes.SparseFile);
        }
        public static bool IsDirectoryReparsePoint(DirectoryInfo directory)
        {
            return directory.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// Unlike TurnOffReadOnlyFlag, this helper neither logs nor catches errors.
        /// </summary>
        public static void SwitchOffReadOnlyFlag(string fileNamePath)
        {
            // Clear the 'READ ONLY' flag
            File.SetAttributes(fileNamePath, File.GetAttributes(fileNamePath) & ~FileAttributes.ReadOnly);
        }
        
        public static bool AreWeAlreadyRunning()
        {
            bool weAreAlreadyRunning = false;

            try
            {
                Process currProcess = Process.GetCurrentProcess();
                int id = currProcess.Id;
                // The module name is lower-cased and cut at its last dot, e.g. "Tool.exe" gives
                // "tool" for the process-name lookup. A name without a dot makes Substring throw,
                // which lands in the outer catch and returns false.
                string fileName = currProcess.MainModule.ModuleName.ToLower();

                // Remove the .* from the process, we catch those with the same name regardless of extension.
                string processName = fileName.Substring(0, fileName.LastIndexOf('.'));

                Process[] procs = Process.GetProcessesByName(processName);
                foreach (Process proc in procs)
                {
                    try
                    {
                        // Check each process to see if they have the same filename as the one we are running.
                        if (proc.MainModule != null)
                        {
                            string procFileName = proc.MainModule.ModuleName.ToLower();
                            // A match needs the same module file name and a different process id,
                            // so the current process never counts against itself.
                            if (procFileName == fileName && proc.Id != id)
                            {
                                weAreAlreadyRunning = true;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reading another process's MainModule can throw, for example across user
                        // accounts. That process is logged and skipped, and the check continues
                        // with the rest.
                        TraceIt.Singleton.LogError("We encountered an problem with process {0}. Description: {1}", proc.ProcessName, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("We encountered a problem. Description: {0}", ex.Message);
            }

            return weAreAlreadyRunning;
        }

        /// <summary>
        /// Deadlocks and timeouts, as classified by the RetryManager, are logged as warnings and
        /// followed by its Backoff call. Every other SQL error is logged in detail and gets no
        /// backoff.
        /// </summary>
        public static void HandleSqlException(RetryManager rm, SqlException ex)
        {
            if (rm.WasDeadlocked(ex))
            {
                TraceIt.Singleton.LogWarn("Caller {0} SQL deadlock. Description: {1}.", GetCaller(), ShowAllExceptions(ex, false));
                rm.Backoff();
            }
            else if (rm.WasTimeout(ex))
            {
                TraceIt.Singleton.LogWarn("Caller {0} SQL time out. Description: {1}.", GetCaller(), ShowAllExceptions(ex, false));
                rm.Backoff();
            }
            else
            {
                Util.LogSqlError(ex);
            }
        }

        public static void LogSqlError(SqlException ex)
        {
            try
            {
                // Writes one log entry per SqlError in the collection. The caller name is
                // placeholder {8}, passed last, yet shown first in the text.
                foreach (SqlError err in ex.Errors)
                {
                    string formattedError = string.Format("Caller {8} SQL Encountered a problem. Source: {0}, Number: {1}, State: {2}, Class: {3}, Server: {4}, Procedure: {5}, Line Number: {6}, Message: {7}",
                        err.Source, err.Number, err.State, err.Class, err.Server, err.Procedure, err.LineNumber, err.Message, GetCaller());
                    TraceIt.Singleton.LogError(formattedError);
                }
            }
            catch
            {
                TraceIt.Singleton.LogError("Encountered an error while trying to format the sql error data.");
            }
        }

        /// <summary>
        /// Returns the first stack frame above this method whose class full name neither starts
        /// with "System" nor ends with "Util". For example, Worker.Run calling Util.CopyFile
        /// calling Util.CreateDirectoryIfRequired gives "Namespace.Worker.Run()".
        /// </summary>
        private static string GetCaller()
        {
            StackTrace stackTrace = new StackTrace();    // get call stack

            // get calling method name
            int goBack = 0;
            StackFrame stackFrame;
            MethodBase methodBase;
            string className;
            do
            {
                // Counting starts at frame 1, which skips this method's own frame 0.
                goBack++;
                stackFrame = stackTrace.GetFrame(goBack);
                methodBase = stackFrame.GetMethod();
                className = methodBase.ReflectedType.FullName;
            } while (className.StartsWith("System") || className.EndsWith("Util"));

            return string.Format("{0}.{1}()", className, methodBase.Name);
        }

        public static List<string> GetFilesThatMatchSearchPattern(string directoryNamePath, string searchPattern, bool searchSubDirectories)
        {
            List<string> result = new List<string>();
            // A null or missing directory gives an empty list rather than an exception. Matches
            // are returned as full paths.
            if (directoryNamePath != null && Directory.Exists(directoryNamePath))
            {
                var directoryInfo = new DirectoryInfo(directoryNamePath);
                var files = directoryInfo.GetFiles(searchPattern, searchSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                files.ForEach(fi => result.Add(fi.FullName));
            }

            return result;
        }

        /// <summary>
        /// Runs only for a ClickOnce network-deployed application; otherwise it does nothing.
        /// Errors during the update check are shown in a message box, and the method then returns.
        /// </summary>
        public static void CheckForUpdates(bool silentCheck)
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                UpdateCheckInfo info = null;
                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

                try
                {
                    info = ad.CheckForDetailedUpdate();

                }
                catch (DeploymentDownloadException dde)
                {
                    MessageBox.Show("The new version of the application cannot be downloaded at this time. \n\nPlease check your network connection, or try again later. Error: " + dde.Message);
                    return;
                }
                catch (InvalidDeploymentException ide)
                {
                    MessageBox.Show("Cannot check for a new version of the application. The ClickOnce deployment is corrupt. Please redeploy the application and try again. Error: " + ide.Message);
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    MessageBox.Show("This application cannot be updated. It is likely not to be a ClickOnce application. Error: " + ioe.Message);
                    return;
                }

                // info is reached only when CheckForDetailedUpdate succeeded, because each catch
                // above returns.
                if (info.UpdateAvailable)
                {
                    bool doUpdate = true;

                    // An optional update asks OK/Cancel, and anything but OK skips it. A required
                    // update only shows a notice and always proceeds.
                    if (!info.IsUpdateRequired)
                    {
                        DialogResult dr = MessageBox.Show("An newer version of this program is available. Would you like to update the application now?", "Update Available", MessageBoxButtons.OKCancel);
                        if (!(DialogResult.OK == dr))
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        MessageBox.Show("This application has detected a mandatory update from your current " +
                            "version to version " + info.MinimumRequiredVersion +
                            ". The application will now install the update and restart.",
                            "Update Available", MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    if (doUpdate)
                    {
                        try
                        {
                            ad.Update();
                            MessageBox.Show("The application has been updated and will now restart.");
                            // Restart closes this instance and starts the updated one, so the
                            // update takes effect.
                            System.Windows.Forms.Application.Restart();
                        }
                        catch (DeploymentDownloadException dde)
                        {
                            MessageBox.Show("Cannot install the latest version of the application. \n\nPlease check your network connection, or try again later. Error: " + dde);
                            return;
                        }
                    }
                }
                else
                {
                    // With silentCheck true, an up-to-date application shows nothing.
                    if (!silentCheck)
                    {
                        MessageBox.Show("The is the most up to date version of the application.");
                    }
                }
            }
        }

        /// <summary>
        /// Picks the largest unit that the value strictly exceeds and divides with integer
        /// division, which truncates. For example, 1,536 in binary mode gives "1 KB", exactly 1,024
        /// gives "1,024 Bytes", and 5,000,000,000 on disk gives "5 GB".
        /// </summary>
        public static string FormatDataSize(long value, bool onDisk)
        {
            string result;

            long[] metric = new long[]{ 
                1000L,
                1000000L,
                1000000000L,
                1000000000000L,
            };

            long[] binary = new long[]{ 
                1024L,
                1048576L,
                1073741824L,
                1099511627776L,
            };

            // Drive sizes use powers of 1000 (the onDisk case), and other sizes use powers of
            // 1024. The four entries must stay in KB, MB, GB, TB order, because the tests below
            // index them by DataSize.
            long[] limits = (onDisk) ? metric : binary;

            // Units are tested from largest to smallest, so the first threshold exceeded wins.
            // Values of zero or below fall through to Bytes.
            if (value > limits[(int)DataSize.OneTB])
            {
                result = string.Format("{0} TB", (value / limits[(int)DataSize.OneTB]).ToString("#,##0"));
            }
            else if (value > limits[(int)DataSize.OneGB])
            {
                result = string.Format("{0} GB", (value / limits[(int)DataSize.OneGB]).ToString("#,##0"));
            }
            else if (value > limits[(int)DataSize.OneMB])
            {
                result = string.Format("{0} MB", (value / limits[(int)DataSize.OneMB]).ToString("#,##0"));
            }
            else if (value > limits[(int)DataSize.OneKB])
            {
                result = string.Format("{0} KB", (value / limits[(int)DataSize.OneKB]).ToString("#,##0"));
            }
            else
            {
                result = string.Format("{0} Bytes", value.ToString("#,##0"));
            }

            return result;
        }

        public static string GetFixedAndNetworkDrivesInfo()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                var drives = System.IO.DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    try
                    {
                        // Only fixed and network drives are described, with sizes in powers of
                        // 1000. Entries are appended back to back into one string.
                        if (DriveType.Fixed == drive.DriveType || DriveType.Network == drive.DriveType)
                        {
                            sb.AppendFormat("Drive: {0}, Volume Label: {1}, Format: {2}, Size: {3}, Free: {4}", drive.Name,
                                drive.VolumeLabel, drive.DriveFormat, Util.FormatDataSize(drive.TotalSize, true), Util.FormatDataSize(drive.TotalFreeSpace, true) );
                        }
                    }
                    catch (Exception ex)
                    {
                        // A drive that cannot be queried, such as an unavailable network drive,
                        // adds an error entry, and the loop goes on to the next drive.
                        sb.AppendFormat("Error: {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendFormat("Error: {0}", ex.Message);
            }

            return sb.ToString();
        }

        public static string GetOsServicePack()
        {
            string servicePack = Environment.OSVersion.ServicePack;
            // Null or empty service-pack text is replaced by a readable message.
            if (string.IsNullOrEmpty(servicePack))
            {
                servicePack = "No Service Pack Installed.";
            }

            return servicePack;
        }

        public static string GetOsName()
        {
            string osName = "Unknown";

            try
            {
                OperatingSystem os = Environment.OSVersion;

                // Maps platform and version numbers to a name. Any combination not listed, such as
                // NT 6.2, keeps "Unknown".
                switch (os.Platform)
                {
                    case PlatformID.Win32Windows:
                        int minor = os.Version.Minor;
                        switch (minor)
                        {
                            case 0: osName = "Windows 95"; break;
                            case 10: osName = "Windows 98"; break;
                            case 90: osName = "Windows ME"; break;
                        }
                        break;
                    case PlatformID.Win32NT:
                        int major = os.Version.Major;
                        switch (major)
                        {
                            case 3: osName = "Windws NT 3.51"; break;
                            case 4: osName = "Windows NT 4"; break;
                            case 5:
                                if (os.Version.Minor == 0)
                                    osName = "Windows 2000";
                                else if (os.Version.Minor == 1)
                                    osName = "Windows XP";
                                else if (os.Version.Minor == 2)
                                    osName = "Windows Server 2003";
                                break;
                            case 6:
                                switch (os.Version.Minor)
                                {
                                    case 0:
                                        osName = "Vista";
                                        break;
                                    case 1:
                                        osName = "Windows 7";
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case 7:
                                // For major version 7, the framework's full version text is
                                // returned instead of a name.
                                osName = os.VersionString;
                                break;
                        }
                        break;
                }
            }
            catch
            {
                // Any exception while reading version data gives "Trouble".
                osName = "Trouble";
            }

            return osName;
        }

        /// <summary>
        /// Returns the lower-cased name of the first child under the xml/properties elements. For
        /// example,
        /// &lt;xml&gt;&lt;properties&gt;&lt;Update&gt;…&lt;/Update&gt;&lt;/properties&gt;&lt;/xml&gt;
        /// gives "update".
        /// </summary>
        public static string GetMelnerexAction(string xml)
        {
            string action = "";
            try
            {
                // Get the system.
                XDocument doc = XDocument.Load(new StringReader(xml));
                XElement parentEle = doc.Element("xml").Element("properties");
                // The cast fails if the first node is not an element, for example a comment. That
                // failure is caught below.
                XElement ele = (XElement)parentEle.FirstNode;
                action = ele.Name.LocalName.ToLower();
            }
            catch
            {
                // On failure the returned text is this sentence instead of an action name, so
                // callers can only tell failure apart by comparing against it.
                action = "We failed to extract the action element from the XML.";
            }

            return action;
        }

        /// <summary>
        /// Reads propertyid, agent, branch, database and system attributes from
        /// xml/properties/{action}/property. All outputs are set to ""/0 first. Returns true only
        /// when the property id, firm, branch and database values end up set and above zero.
        /// </summary>
        public static bool GetRequiredMelnerexFields(string xml, string action, out string agentPropertyId, out int firmId, out int branchId, out int dbType, out string errorText, out string systemId)
        {
            bool isSuccessful = false;
            agentPropertyId = "";
            errorText = "";
            firmId = branchId = dbType = 0;
            systemId = "";

            try
            {
                XDocument doc = XDocument.Load(new StringReader(xml));
                // The action name must match the element name exactly, so it needs the same case
                // as the XML. GetMelnerexAction returns it lower-cased.
                IEnumerable<XElement> properties = doc.Element("xml").Element("properties").Elements(action).Elements("property");
                // Each property element overwrites the outputs, so the last element wins. The
                // first empty or non-positive value logs its error, sets errorText and stops the
                // loop.
                foreach (XElement ele in properties)
                {
                    // A missing attribute leaves attr null, and reading its Value throws.
                    // int.Parse throws on non-numeric text. Both cases go to the catch below.
                    XAttribute attr = ele.Attribute("propertyid");
                    agentPropertyId = attr.Value;
                    if (string.IsNullOrEmpty(agentPropertyId))
                    {
                        errorText = "'PropertyId' is not set in the XML.";
                        TraceIt.Singleton.LogError(errorText);
                        break;
                    }

                    attr = ele.Attribute("agent");
                    firmId = int.Parse(attr.Value);
                    if (firmId <= 0)
                    {
                        errorText = "'FirmId' is not set in the XML.";
                        TraceIt.Singleton.LogError(errorText);
                        break;
                    }

                    attr = ele.Attribute("branch");
                    branchId = int.Parse(attr.Value);
                    if (branchId <= 0)
                    {
                        errorText = "'BranchId' is not set in the XML.";
                        TraceIt.Singleton.LogError(errorText);
                        break;
                    }

                    attr = ele.Attribute("database");
                    dbType = int.Parse(attr.Value);
                    if (dbType <= 0)
                    {
                        errorText = "'DbType' is not set in the XML.";
                        TraceIt.Singleton.LogError(errorText);
                        break;
                    }

                    attr = ele.Attribute("system");
                    if (attr != null)
                    {
                        systemId = attr.Value; // M/C Code
                    }

                    // When the system attribute is absent or empty, systemId is derived from
                    // dbType. For example, dbType 2 gives 2 % 25 + 64 = 66, which is "B". A value
                    // set by an earlier element is kept.
                    if (string.IsNullOrEmpty(systemId) )
                    {
                        systemId = ((char)(dbType%25 + 64)).ToString();
                    }
                }

                // With no matching property elements, the loop never runs and this returns false
                // without logging, leaving errorText empty.
                if (!string.IsNullOrEmpty(agentPropertyId) && firmId > 0 && branchId > 0 && dbType > 0)
                {
                    isSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                string fieldName;
                // The failing field is guessed from the first output still at its default. For
                // example, a missing agent attribute leaves firmId at 0 after propertyid was read,
                // so the log names "firmid".
                if (string.IsNullOrEmpty(agentPropertyId))
                {
                    fieldName = "propertyid";
                }
                else if (firmId == 0)
                {
                    fieldName = "firmid";
                }
                else if (branchId == 0)
                {
                    fieldName = "branchid";
                }
                else if (dbType == 0)
                {
                    fieldName = "database";
                }
                else
                {
                    fieldName = "???";
                }
                TraceIt.Singleton.LogError("We had a problem extracting the value of {0} from the XML request. Reason: {1}", fieldName, ex.Message);
                isSuccessful = false;
            }

            return isSuccessful;
        }

        /// <summary>
        /// The values 0 to 3 index the KB, MB, GB and TB entries of the tables in FormatDataSize,
        /// so they must stay in that order and range.
        /// </summary>
        private enum DataSize : int
        {
            OneKB = 0,
            OneMB = 1,
            OneGB = 2,
            OneTB = 3,
        }
    }
}
