/*
 * Drives the static Util helpers against real files and folders in fresh fixture folders, a local
 * HttpListener, and a symbolic link made with the ln program. The file tests check results on
 * missing, empty, locked, read-only and nested paths, so each call's false, null or exception case
 * is pinned down next to its normal result. Other tests cover moving and merging folders,
 * downloading with and without overwrite, byte-size formatting, exception text, and reading fields
 * from request XML. Several expectations, such as a drive named "/" and an operating system name
 * of "Unknown", hold only on a host that reports those values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class UtilTests
    {
        [Fact]
        public void FileUtilitiesCopyDeleteInspectAndClearFlags()
        {
            string folder = LibraryFixture.NewFolder();
            string a = Path.Combine(folder, "a.txt");
            string empty = Path.Combine(folder, "empty.dat");
            File.WriteAllText(a, "alpha");
            File.WriteAllText(empty, "");

            // Neither "new" nor "deeper" exists yet, so CopyFile has to create the destination's
            // folders.
            string copied = Path.Combine(folder, "new", "deeper", "a.txt");
            Assert.True(Util.CopyFile(a, copied, false));
            Assert.True(Util.FilesHaveTheSameContenet(a, copied));
            // With overwrite false and the destination already present, the copy is refused.
            Assert.False(Util.CopyFile(a, copied, false));
            // A missing source fails even when overwrite is allowed.
            Assert.False(Util.CopyFile(Path.Combine(folder, "missing.txt"), copied, true));
            // A destination without a folder part is not copied, and says so.
            Assert.False(Util.CopyFile(a, "a-copy.txt", false));
            Assert.False(Util.FilesHaveTheSameContenet(a, empty));
            // An empty path throws ArgumentException rather than returning false.
            Assert.Throws<ArgumentException>(() => Util.FilesHaveTheSameContenet(a, ""));

            // File.WriteAllText writes UTF-8 without a byte order mark, so "alpha" takes 5 bytes.
            Assert.Equal(5, Util.GetFileSize(a));
            // A missing file gives null rather than zero or an exception.
            Assert.Null(Util.GetFileSize(Path.Combine(folder, "missing.txt")));
            Assert.True(Util.IsFileSizeZero(empty));
            Assert.False(Util.IsFileSizeZero(a));
            // A missing file does not count as zero-sized.
            Assert.False(Util.IsFileSizeZero(Path.Combine(folder, "missing.txt")));

            Assert.False(Util.IsFileLocked(a));
            // FileShare.None takes the file exclusively, so IsFileLocked sees it as locked while
            // the stream is open.
            using (new FileStream(a, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(Util.IsFileLocked(a));
            }

            // A file that does not exist is reported as locked.
            Assert.True(Util.IsFileLocked(Path.Combine(folder, "missing.txt")));

            File.SetAttributes(a, FileAttributes.ReadOnly);
            Assert.True(Util.IsReadOnlyFile(a));
            Assert.True(Util.TurnOffReadOnlyFlag(a));
            Assert.False(Util.IsReadOnlyFile(a));
            // Called on a file that is already writable, this must just return.
            Util.SwitchOffReadOnlyFlag(a);
            File.SetAttributes(a, FileAttributes.ReadOnly);
            File.SetAttributes(copied, FileAttributes.ReadOnly);
            // With recursion on, the flag is cleared on the top-level file and on the copy two
            // folders down.
            Assert.True(Util.TurnOffReadOnlyFlag(folder, true));
            Assert.False(Util.IsReadOnlyFile(a) || Util.IsReadOnlyFile(copied));
            Assert.False(Util.IsSparseFile(a));
            Assert.False(Util.IsHiddenFile(a));

            // The recursive search does not promise an order, so both sides are sorted before
            // comparison.
            Assert.Equal(new[] { a, copied }.OrderBy(f => f), Util.GetFilesThatMatchSearchPattern(folder, "*.txt", true).OrderBy(f => f));
            Assert.Equal(new[] { a }, Util.GetFilesThatMatchSearchPattern(folder, "*.txt", false));
            // A missing folder gives an empty result rather than an exception.
            Assert.Empty(Util.GetFilesThatMatchSearchPattern(Path.Combine(folder, "missing"), "*", true));

            string copyOfTree = Path.Combine(LibraryFixture.NewFolder(), "tree");
            Directory.CreateDirectory(copyOfTree);
            // The target folder is created first, and the nested copy from the earlier step is
            // carried across.
            Util.CopyDirectory(new DirectoryInfo(folder), new DirectoryInfo(copyOfTree));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(copyOfTree, "new", "deeper", "a.txt")));

            Assert.True(Util.DeleteFile(empty));
            // Deleting a file that is already gone still returns true.
            Assert.True(Util.DeleteFile(empty));
            Assert.False(Util.CreateDirectoryIfRequired(""));
            Assert.True(Util.DeleteDirectoryAndFiles(folder, true));
            Assert.False(Directory.Exists(folder));
            // Unlike DeleteFile, deleting a folder that is already gone returns false.
            Assert.False(Util.DeleteDirectoryAndFiles(folder, true));
        }

        [Fact]
        public void MoveDirectoryToANewFolderAndOntoAnExistingOne()
        {
            string folder = LibraryFixture.NewFolder();
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            string target = Path.Combine(folder, "new", "parent", "target");
            // The target's parent folders do not exist, so MoveDirectory creates them and removes
            // the source.
            Assert.True(Util.MoveDirectory(new DirectoryInfo(source), new DirectoryInfo(target)));
            Assert.False(Directory.Exists(source));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));

            // Onto an existing folder the trees merge: the target keeps its own files.
            string other = Path.Combine(folder, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "c.txt"), "c");
            Assert.True(Util.MoveDirectory(new DirectoryInfo(other), new DirectoryInfo(target)));
            Assert.False(Directory.Exists(other));
            Assert.Equal("c", File.ReadAllText(Path.Combine(target, "c.txt")));
            // After the merge, the file moved in earlier is still in the target.
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void CheckForUpdatesOnACopyThatClickOnceDidNotInstallReturnsQuietly()
        {
            // Neither call is asserted on, so the test passes as long as both return without
            // throwing.
            Util.CheckForUpdates(true);
            Util.CheckForUpdates(false);
        }

        [Fact]
        public void ADirectorySymbolicLinkIsAReparsePoint()
        {
            string folder = LibraryFixture.NewFolder();
            string target = Path.Combine(folder, "target");
            string link = Path.Combine(folder, "link");
            Directory.CreateDirectory(target);
            // The link is made by the external ln program, and the check waits for it to exit
            // before testing the link.
            Process.Start(new ProcessStartInfo("ln", string.Format("-s \"{0}\" \"{1}\"", target, link)) { UseShellExecute = false }).WaitForExit();
            Assert.True(Util.IsDirectoryReparsePoint(new DirectoryInfo(link)));
            Assert.False(Util.IsDirectoryReparsePoint(new DirectoryInfo(target)));
        }

        [Fact]
        public void GetFileFromUrlDownloadsAndKeepsAnExistingFile()
        {
            // The listener answers each request with "served " plus the request path, using status
            // 404 for "/missing" and 200 for every other path.
            var listener = new HttpListener();
            int port = LibraryFixture.FreePort();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            var server = new Thread(() =>
            {
                // The loop ends only when GetContext throws, as it does once the finally block
                // stops the listener; the empty catch absorbs that.
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("served " + context.Request.Url.AbsolutePath);
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            server.Start();
            try
            {
                string file = Path.Combine(LibraryFixture.NewFolder(), "down", "file.txt");
                string url = string.Format("http://127.0.0.1:{0}/", port);
                // The "down" folder does not exist, so the download creates it.
                Assert.True(Util.GetFileFromUrl(url + "file.txt", file, false));
                Assert.Equal("served /file.txt", File.ReadAllText(file));
                // With overwrite false the existing file is kept, so its contents still come from
                // the first download.
                Assert.False(Util.GetFileFromUrl(url + "other.txt", file, false));
                Assert.Equal("served /file.txt", File.ReadAllText(file));
                Assert.True(Util.GetFileFromUrl(url + "other.txt", file, true));
                Assert.Equal("served /other.txt", File.ReadAllText(file));
                // A 404 response counts as failure.
                Assert.False(Util.GetFileFromUrl(url + "missing", file + ".2", true));
                // An empty URL returns false.
                Assert.False(Util.GetFileFromUrl("", file, true));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SystemFactsSizesAndExceptionText()
        {
            // No other instance of this process is running.
            Assert.False(Util.AreWeAlreadyRunning());
            // Each unit is 1,024 times the one before, and a whole number is shown: 1,500,000 /
            // 1,048,576 ≈ 1.43 gives 1 MB, while 1,000 is below 1,024 and stays in bytes.
            Assert.Equal("1 MB", Util.FormatDataSize(1500000, true));
            Assert.Equal("1,000 Bytes", Util.FormatDataSize(1000, true));
            // 2,049 / 1,024 ≈ 2.001, which shows as 2 KB.
            Assert.Equal("2 KB", Util.FormatDataSize(2049, false));
            Assert.Equal("3 GB", Util.FormatDataSize(3L * 1073741824 + 1, false));
            Assert.Equal("5 TB", Util.FormatDataSize(5L * 1099511627776 + 1, false));
            Assert.Contains("Drive: /", Util.GetFixedAndNetworkDrivesInfo());
            Assert.Equal("Unknown", Util.GetOsName());
            Assert.False(string.IsNullOrEmpty(Util.GetOsServicePack()));

            var chain = new InvalidOperationException("outer", new ArgumentException("inner"));
            // With true, each message in the chain is numbered in brackets, outer first, with a
            // trailing space; a lone exception gives just its message.
            Assert.Equal("(1) outer (2) inner ", Util.ShowAllExceptions(chain, true));
            Assert.Equal("alone", Util.ShowAllExceptions(new Exception("alone"), true));
            // Without the flag, the text starts with the exception type and message.
            Assert.StartsWith("System.Exception: alone", Util.ShowAllExceptions(new Exception("alone")));
        }

        [Fact]
        public void MelnerexRequestFieldsAreReadFromTheXml()
        {
            const string request = "<xml><properties><Update><property propertyid=\"P1\" agent=\"12\" branch=\"3\" database=\"28\" /></Update></properties></xml>";
            // The action is the element inside properties, returned in lower case.
            Assert.Equal("update", Util.GetMelnerexAction(request));
            // When no action is found, the error text comes back as the result instead of an
            // exception.
            Assert.Equal("We failed to extract the action element from the XML.", Util.GetMelnerexAction("<xml/>"));

            string propertyId, errorText, systemId;
            int firmId, branchId, dbType;
            Assert.True(Util.GetRequiredMelnerexFields(request, "Update", out propertyId, out firmId, out branchId, out dbType, out errorText, out systemId));
            // With no system attribute, systemId is "C", and errorText is empty on success.
            Assert.Equal(new object[] { "P1", 12, 3, 28, "C", "" }, new object[] { propertyId, firmId, branchId, dbType, systemId, errorText });

            Assert.True(Util.GetRequiredMelnerexFields(request.Replace("/>", " system=\"MC\" />"), "Update", out propertyId, out firmId, out branchId, out dbType, out errorText, out systemId));
            Assert.Equal("MC", systemId);
            // A branch of 0 counts as not set.
            Assert.False(Util.GetRequiredMelnerexFields(request.Replace("branch=\"3\"", "branch=\"0\""), "Update", out propertyId, out firmId, out branchId, out dbType, out errorText, out systemId));
            Assert.Equal("'BranchId' is not set in the XML.", errorText);
            // An agent value that is not a number also makes the call fail.
            Assert.False(Util.GetRequiredMelnerexFields(request.Replace("agent=\"12\"", "agent=\"x\""), "Update", out propertyId, out firmId, out branchId, out dbType, out errorText, out systemId));
            // A later property with an empty id fails, though an earlier one was complete.
            Assert.False(Util.GetRequiredMelnerexFields(request.Replace("</Update>", "<property propertyid=\"\" /></Update>"), "Update", out propertyId, out firmId, out branchId, out dbType, out errorText, out systemId));
            Assert.Equal("'PropertyId' is not set in the XML.", errorText);
        }
    }
}
