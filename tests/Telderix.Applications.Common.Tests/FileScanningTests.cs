/*
 * Tests three file tools against temporary folders: DirectoryScan, FileSearch and FilesCache.
 * MakeTree builds the same five-file tree for each scan or search test. Watch hooks a scan's
 * events: it collects matched file names and copies the totals from EndOfScan, then signals an
 * event so a test can wait for an asynchronous scan to end. The FilesCache tests write log files
 * with set write times, wait for AllFilesLoaded, and then check line order, indexing and text
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class FileScanningTests
    {
        private static string MakeTree()
        {
            string root = LibraryFixture.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
            Directory.CreateDirectory(Path.Combine(root, "SkipMe"));
            // The tree holds a.txt and b.log in the root, c.TXT with an upper-case extension in
            // sub, d.txt in sub/deeper, and e.txt in SkipMe; each file's text is its relative
            // path.
            foreach (string file in new[] { "a.txt", "b.log", Path.Combine("sub", "c.TXT"), Path.Combine("sub", "deeper", "d.txt"), Path.Combine("SkipMe", "e.txt") })
            {
                File.WriteAllText(Path.Combine(root, file), file);
            }

            return root;
        }

        private class Totals
        {
            public int Found, Matched, Directories, Skipped, Errors;
            public readonly List<string> Matches = new List<string>();
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        }

        private static Totals Watch(DirectoryScan scan)
        {
            var totals = new Totals();
            // The add is locked because an asynchronous scan raises MatchFound away from the test
            // thread.
            scan.MatchFound += f => { lock (totals.Matches) { totals.Matches.Add(Path.GetFileName(f)); } };
            scan.EndOfScan += (folder, duration, found, matched, directories, skipped, errors) =>
            {
                // Each EndOfScan overwrites the totals, so after a second scan they hold only that
                // scan's figures; setting Ended wakes any test waiting on it.
                totals.Found = found; totals.Matched = matched; totals.Directories = directories; totals.Skipped = skipped; totals.Errors = errors;
                totals.Ended.Set();
            };
            return totals;
        }

        [Fact]
        public void DirectoryScanMatchesFilesSkipsFilteredFoldersAndReportsTotals()
        {
            string root = MakeTree();
            // The assertions show both filters ignore case: "\.txt$" matches c.TXT and "^skip"
            // matches SkipMe. So e.txt is never found, which leaves four files found (a.txt,
            // b.log, c.TXT, d.txt) and three matched.
            var scan = new DirectoryScan { RegExFileNameFilters = new[] { @"\.txt$" }, RegExDirectoryNameFilters = new[] { "^skip" } };
            Totals totals = Watch(scan);
            var skipped = new List<string>();
            // The skipped folder comes through the Errors event with its path, so the list ends up
            // holding just "SkipMe".
            scan.Errors += (folder, text) => skipped.Add(Path.GetFileName(folder));

            Assert.True(scan.ScanForMatchingFilesSynchronously(root));
            Assert.Equal(new[] { "a.txt", "c.TXT", "d.txt" }, totals.Matches.OrderBy(m => m, StringComparer.Ordinal));
            Assert.Equal(new[] { 4, 3, 3, 1, 0 }, new[] { totals.Found, totals.Matched, totals.Directories, totals.Skipped, totals.Errors });
            Assert.Equal(new[] { "SkipMe" }, skipped);
            // A second scan on the same instance reports its own totals.
            Assert.True(scan.ScanForMatchingFilesSynchronously(root));
            // The same figures again show the counters start from zero on each scan and do not add
            // up across scans.
            Assert.Equal(new[] { 4, 3, 3, 1, 0 }, new[] { totals.Found, totals.Matched, totals.Directories, totals.Skipped, totals.Errors });

            // Not started: a missing folder or a null one.
            Assert.False(new DirectoryScan().ScanForMatchingFilesSynchronously(Path.Combine(root, "missing")));
            Assert.False(new DirectoryScan().ScanForMatchingFilesAsynchronously(null));
        }

        [Fact]
        public void DirectoryScanRunsOnItsOwnThreadAndStopsWhenAsked()
        {
            string root = MakeTree();
            // With no file filter, every file matches; with subfolders off, only the root's a.txt
            // and b.log are seen.
            var scan = new DirectoryScan { ScanSubDirectories = false };
            Totals totals = Watch(scan);
            Assert.True(scan.ScanForMatchingFilesAsynchronously(root));
            // The 20-second bound turns a scan that never ends into a failed assertion rather than
            // a hung test.
            Assert.True(totals.Ended.WaitOne(20000));
            Assert.Equal(new[] { "a.txt", "b.log" }, totals.Matches.OrderBy(m => m));

            var stopping = new DirectoryScan();
            Totals stopped = Watch(stopping);
            // This handler runs after Watch's handler and sets StopScan on the first match, so the
            // scan ends with one match and no directories counted.
            stopping.MatchFound += f => stopping.StopScan = true;
            Assert.True(stopping.ScanForMatchingFilesAsynchronously(root));
            Assert.True(stopped.Ended.WaitOne(20000));
            Assert.Equal(1, stopped.Matched);
            Assert.Equal(0, stopped.Directories);
        }

        [Fact]
        public void FileSearchReportsEachMatchingFileAndStops()
        {
            string root = MakeTree();
            // The results expected below leave out c.TXT but include the deeper d.txt and e.txt,
            // so this search neither skips SkipMe nor matches the upper-case extension.
            var search = new FileSearch { SearchFilter = "*.txt" };
            var found = new List<string>();
            FileFoundDelegate reporter = f => found.Add(Path.GetFileName(f));
            // With no delegate registered, the search runs but has nowhere to report.
            search.DirSearch(root);
            Assert.Empty(found);

            search.AddFileFoundDelegate(reporter);
            search.DirSearch(root);
            Assert.Equal(new[] { "a.txt", "d.txt", "e.txt" }, found.OrderBy(f => f));

            found.Clear();
            // The reporter runs first and records one file; then this delegate sets Stop, which
            // ends the search.
            search.AddFileFoundDelegate(f => search.Stop = true);
            search.DirSearch(root);
            Assert.Single(found);

            search.RemoveFileFoundDelegate(reporter);
            // Stop stays set until it is cleared. Once the reporter is removed, only the stopping
            // delegate is left, so nothing is recorded.
            search.Stop = false;
            found.Clear();
            search.DirSearch(root);
            Assert.Empty(found);
        }

        [Fact]
        public void FilesCacheIndexesLinesAcrossFilesInDateOrderAndFindsText()
        {
            string folder = LibraryFixture.NewFolder();
            string older = Path.Combine(folder, "older.log");
            string newer = Path.Combine(folder, "newer.log");
            File.WriteAllText(older, "alpha one\nalpha two\n");
            // The newer file uses CRLF line ends and has no final line end; its lines still come
            // back without line-end characters.
            File.WriteAllText(newer, "beta one\r\nbeta two");
            // The write times make older the earlier file, although the list below names newer
            // first; the cache orders files by write time.
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-2));
            File.SetLastWriteTime(newer, DateTime.Now.AddHours(-1));
            var files = new List<string> { newer, older };
            // The index file's path is the base directory, "Cache", the hash of the joined file
            // names, and "_2.index". The test checks that it exists while the cache is open and is
            // gone once the cache is disposed.
            string index = string.Format("{0}Cache{1}_2.index", AppDomain.CurrentDomain.BaseDirectory, string.Concat(files).GetHashCode());

            using (var cache = new FilesCache(files))
            {
                var loaded = new ManualResetEvent(false);
                var errors = new List<string>();
                cache.Error += errors.Add;
                cache.AllFilesLoaded += n => loaded.Set();
                cache.PopulateTheCache();
                Assert.True(loaded.WaitOne(20000));

                Assert.Equal(4, cache.RecordCount);
                Assert.Equal(new[] { "alpha one", "alpha two", "beta one", "beta two" }, Enumerable.Range(0, 4).Select(cache.GetLine));
                Assert.Equal("beta one", cache[2]);
                Assert.Equal(new[] { older, newer }, cache.FileNamesCached);
                Assert.Equal(2, cache.FilesInCache);
                // The size reported is the sum of the two files' lengths on disk.
                Assert.Equal(new FileInfo(older).Length + new FileInfo(newer).Length, cache.SizeOfFilesInCache);
                Assert.Throws<IndexOutOfRangeException>(() => cache[4]);
                // The last line has no line end: it is indexed, and the Error event says so.
                Assert.Single(errors);

                Assert.Equal(2, cache.Find("beta", 0));
                Assert.Equal(3, cache.Find("two", 2));
                Assert.Equal(-1, cache.Find("gamma", 0));
                Assert.Equal(2, cache.FindWithinSubset("two", 0, new List<int> { 0, 2, 3 }));
                Assert.Equal(-1, cache.FindWithinSubset("alpha", 1, new List<int> { 0, 2, 3 }));
                Assert.True(File.Exists(index));
            }

            Assert.False(File.Exists(index));
        }

        [Fact]
        public void FilesCacheKeepsFilesWithTheSameTimeAndLinesReadableAsTheyAreCounted()
        {
            string folder = LibraryFixture.NewFolder();
            string first = Path.Combine(folder, "first.log");
            string second = Path.Combine(folder, "second.log");
            // The first file's last line has no line end; 100,000 lines follow in the second.
            File.WriteAllText(first, "one\ntwo");
            // The second file holds the lines "0" to "99999", one number per line.
            File.WriteAllText(second, string.Concat(Enumerable.Range(0, 100000).Select(i => i + "\n")));
            DateTime when = DateTime.Now.AddHours(-1);
            File.SetLastWriteTime(first, when);
            File.SetLastWriteTime(second, when);

            using (var cache = new FilesCache(new List<string> { first, second }))
            {
                var loaded = new ManualResetEvent(false);
                string lastCounted = null;
                // Reading cache[count - 1] inside the handler shows that every line counted so far
                // can be read while loading goes on.
                cache.MoreRecordsAdded += count => lastCounted = cache[(int)count - 1];
                cache.AllFilesLoaded += n => loaded.Set();
                cache.PopulateTheCache();
                Assert.True(loaded.WaitOne(20000));

                Assert.Equal(100002, cache.RecordCount);
                // The two files have equal write times, so they keep the order of the list; the
                // unterminated "two" stays a line of its own before "0".
                Assert.Equal(new[] { "one", "two", "0", "1" }, Enumerable.Range(0, 4).Select(cache.GetLine));
                // The last count reported was 100000: index 99999 is the second file's line
                // "99997", because the first file's two lines come first. That count is below the
                // final 100002.
                Assert.Equal("99997", lastCounted);
            }
        }
    }
}
