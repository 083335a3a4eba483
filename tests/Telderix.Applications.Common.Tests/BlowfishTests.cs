/*
 * Round-trips a short text file through BlowfishIO: the cipher file is compared as hex against a
 * fixed expected string, and DecryptFile with the same key must give back the exact text.
 * GenerateKey is also checked on a mixed input and on an all-blank one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class BlowfishTests
    {
        [Fact]
        public void EncryptFileGivesTheKnownAnswerAndDecryptFileGivesTheTextBack()
        {
            string folder = LibraryFixture.NewFolder();
            string plain = Path.Combine(folder, "plain.txt");
            string cipher = Path.Combine(folder, "cipher.bin");
            string back = Path.Combine(folder, "back.txt");
            // The 27-character text is not a whole number of 8-byte blocks, so the round trip also
            // covers the last, partial block.
            File.WriteAllText(plain, "Hello Blowfish world! 12345");

            BlowfishIO blowfish = new BlowfishIO();
            Assert.True(blowfish.EncryptFile(plain, cipher, "0123456789abcdef"));
            // Each byte becomes two upper-case hex digits through "X2", so the 64 digits stand for
            // 32 cipher bytes.
            Assert.Equal("CDB84B25D9DADDC564E4288DDC3CDC2B8AE91FABC6F7586C9FAB8558EDB85161",
                string.Concat(File.ReadAllBytes(cipher).Select(b => b.ToString("X2"))));

            Assert.True(blowfish.DecryptFile(cipher, back, "0123456789abcdef"));
            Assert.Equal("Hello Blowfish world! 12345", File.ReadAllText(back));

            // GenerateKey keeps letters only, maps them through its tables, and gives "" for "".
            Assert.Equal("93", blowfish.GenerateKey(" a-b "));
            // Blanks alone leave no letters to map.
            Assert.Equal("", blowfish.GenerateKey("  "));
        }
    }
}
