/*
 * Computes MD5 digests of files, streams, byte arrays and UTF-8 strings as lowercase hexadecimal
 * text, and compares two files or streams by those digests. Every input form funnels into the
 * stream or byte-array overload, which returns null for missing, null or empty input. Equality is
 * true only when both digests exist and match.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telderix.Applications.Common
{
    public static class HashIt
    {
        // The 128-bit hash produced by MD5 is usually represented as a 32-character hexadecimal string.
        // see http://en.wikipedia.org/wiki/MD5

        public static string GetHash(string fileName)
        {
            string hash = null;
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                // FileShare.ReadWrite lets the file be hashed while another process still has it
                // open for writing.
                using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    hash = GetHash(stream);
                }
            }
            return hash;
        }

        public static string GetHash(Stream stream)
        {
            string hash = null;
            // A zero-length stream gives null rather than a digest of empty input, as an empty
            // array does below.
            if (stream !=null && stream.Length > 0)
            {
                using (MD5 md5 = MD5.Create())
                {
                    hash = GetFomatedHashStringFromByteArray(md5.ComputeHash(stream));
                }
            }
            return hash;
        }

        public static string GetHash(byte[] data)
        {
            string hash = null;
            if (data != null && data.Length > 0)
            {
                using (MD5 md5 = MD5.Create())
                {
                    hash = GetFomatedHashStringFromByteArray(md5.ComputeHash(data));
                }
            }
            return hash;
        }

        public static string GetHashOfString(string text)
        {
            // A null text makes GetBytes throw; an empty string gives an empty array and so a null
            // hash.
            byte[] encodedText = new UTF8Encoding().GetBytes(text);
            return GetHash(encodedText);
        }



        /// <summary>
        /// Two missing or empty files give false, not true, because null hashes never count as
        /// equal.
        /// </summary>
        public static bool? IsContentEqual(string fileNameA, string fileNameB)
        {
            string hashA = GetHash(fileNameA);
            string hashB = GetHash(fileNameB);
            return AreTheyEqual(hashA, hashB);
        }

        public static bool? IsContentEqual(Stream streamA, Stream streamB)
        {
            string hashA = GetHash(streamA);
            string hashB = GetHash(streamB);
            return AreTheyEqual(hashA, hashB);
        }



        // ***** Private methods *****

        private static string GetFomatedHashStringFromByteArray(byte[] data)
        {
            // Create a new Stringbuilder to collect the bytes and create a string
            StringBuilder stringBuilder = new StringBuilder();

            // Loop through each byte of the hashed data to produce 32-characters
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes each byte as two lowercase hex digits, so 10 becomes "0a" and MD5's
                // 16 bytes give 32 characters.
                stringBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return stringBuilder.ToString();
        }

        private static bool AreTheyEqual(string hashA, string hashB)
        {
            bool equals = false;
            if (!string.IsNullOrEmpty(hashA) && !string.IsNullOrEmpty(hashB) && hashA == hashB)
            {
                equals = true;
            }
            return equals;
        }
    }
}
