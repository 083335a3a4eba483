/*
 * Computes lowercase hexadecimal SHA-1 digests of files, streams and UTF-8 strings, and compares
 * two files or two streams by their digests. Missing files and null or empty streams yield an
 * empty string instead of a hash.
 */
namespace Telderix.Applications.Common {
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class Sha1It {
        public static string GetHash(string fileName) {
            string hashOfTextFile = "";

            // A null or empty name or a missing file skips hashing and returns "".
            if (string.IsNullOrEmpty(fileName) == false && File.Exists(fileName)) {
                using (Stream inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    hashOfTextFile = GetHash(inputStream);
                }
            }

            return hashOfTextFile;
        }

        public static string GetHash(Stream stream) {
            string hashOfInputStream = "";

            // Reading Length requires a seekable stream. ComputeHash then hashes from the current
            // position to the end, so a stream already read to its end contributes nothing.
            if (stream != null && stream.Length > 0) {
                using (SHA1 sha1 = SHA1.Create()) {
                    hashOfInputStream = GetFomatedHashStringFromByteArray(sha1.ComputeHash(stream));
                }
            }

            return hashOfInputStream;
        }

        public static string GetHashOfString(string text) {
            Byte[] textBytes = (new UTF8Encoding()).GetBytes(text);
            using (SHA1 sha1 = SHA1.Create()) {
                return GetFomatedHashStringFromByteArray(sha1.ComputeHash(textBytes));
            }
        }
        public static bool? IsContentEqual(string fileNameA, string fileNameB) {
            var hashA = GetHash(fileNameA);
            var hashB = GetHash(fileNameB);

            return AreTheyEqual(hashA, hashB);
        }

        public static bool? IsContentEqual(Stream streamA, Stream streamB) {
            var hashA = GetHash(streamA);
            var hashB = GetHash(streamB);

            return AreTheyEqual(hashA, hashB);
        }

        /// <summary>
        /// True only when both hashes are non-empty and identical, so two empty or missing files
        /// compare as false and never as null.
        /// </summary>
        private static bool AreTheyEqual(string hashA, string hashB) {
            bool same = false;
            if (string.IsNullOrEmpty(hashA) == false && string.IsNullOrEmpty(hashB) == false && hashA == hashB) {
                same = true;
            }

            return same;
        }

        private static string GetFomatedHashStringFromByteArray(byte[] data) {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++) {
                // Each byte becomes two lowercase hex digits, for example 10 becomes "0a", giving
                // 40 characters for the 20-byte SHA-1 digest.
                sb.Append(data[i].ToString("x2"));
            }

            return (sb.ToString());
        }
    }
}
