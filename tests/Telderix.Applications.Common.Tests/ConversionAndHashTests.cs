/*
 * Checks LatLonConversions against a worked grid-reference example in both directions. The hash
 * helpers are checked too: HashIt and Sha1It must give the same hash for a string and for a file
 * holding that text, including while the file is open elsewhere. IsContentEqual is tested on
 * matching files, different files, a missing file and empty streams.
 */
using System.IO;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class ConversionAndHashTests
    {
        [Fact]
        public void OrdnanceSurveyWorkedExampleConvertsBothWays()
        {
            LatLon latLon = LatLonConversions.OSEastNorthToLatLon(651409.903, 313177.270);
            // The comparison is to ten decimal places.
            Assert.Equal(52.6575702731729, latLon.Latitude, 10);
            Assert.Equal(1.71792157973978, latLon.Longitude, 10);

            // The input is the result above rounded to nine decimals, and it must come back within
            // 0.01 of the starting eastings and northings.
            NorthingsEastings grid = LatLonConversions.LatLongToOSEastNorth(52.657570301, 1.717921583);
            Assert.InRange(grid.Eastings, 651409.893, 651409.913);
            Assert.InRange(grid.Northings, 313177.260, 313177.280);
        }

        [Fact]
        public void HashesOfTextAndFilesAgree()
        {
            string folder = LibraryFixture.NewFolder();
            string a = Path.Combine(folder, "a.txt");
            string b = Path.Combine(folder, "b.txt");
            File.WriteAllText(a, "abc");
            File.WriteAllText(b, "abd");

            // These are the standard SHA-1 and MD5 digests of "abc", written as lower-case hex.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Sha1It.GetHashOfString("abc"));
            Assert.Equal(Sha1It.GetHashOfString("abc"), Sha1It.GetHash(a));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashIt.GetHashOfString("abc"));
            Assert.Equal(HashIt.GetHashOfString("abc"), HashIt.GetHash(a));
            // A file that another stream holds open for reading alone is still hashed.
            using (new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(HashIt.GetHashOfString("abc"), HashIt.GetHash(a));
                Assert.Equal(Sha1It.GetHashOfString("abc"), Sha1It.GetHash(a));
            }

            // Content equality: the same bytes are equal; other bytes, a missing file or an empty
            // stream are not.
            string copy = Path.Combine(folder, "copy.txt");
            File.Copy(a, copy);
            Assert.True(HashIt.IsContentEqual(a, copy));
            Assert.True(Sha1It.IsContentEqual(a, copy));
            Assert.False(HashIt.IsContentEqual(a, b));
            Assert.False(Sha1It.IsContentEqual(a, Path.Combine(folder, "missing.txt")));
            // Two empty streams count as unequal even though their contents match.
            Assert.False(HashIt.IsContentEqual(new MemoryStream(), new MemoryStream()));
        }
    }
}
