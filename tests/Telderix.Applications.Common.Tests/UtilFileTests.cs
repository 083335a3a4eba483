using System.IO;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class UtilFileTests
    {
        [Fact]
        public void MoveDirectoryToANewFolderAndOntoAnExistingOne()
        {
            string folder = LibraryFixture.NewFolder();
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            string target = Path.Combine(folder, "new", "parent", "target");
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
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void CheckForUpdatesOnACopyThatClickOnceDidNotInstallReturnsQuietly()
        {
            Util.CheckForUpdates(true);
            Util.CheckForUpdates(false);
        }
    }
}
