/*
 * Wraps the Blowfish class for whole-file encryption in CBC mode. The IV is derived from the key
 * itself, so one key always yields the same IV. Both file methods catch every failure, log it via
 * TraceIt.Singleton and return false instead of throwing. GenerateKey is independent of the file
 * methods: it turns text into a string of digits through fixed character tables.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telderix.Applications.Common
{
    public class BlowfishIO
    {
        /// <summary>
        /// Decrypt a FILE with BlowFish
        /// </summary>
        /// <param name="inputFileNamePath">file to decrypt</param>
        /// <param name="outputFileNamePath">decrypted file</param>
        /// <param name="cipherkey">key for the file we want to decrypt</param>
        /// <returns></returns>
        public bool DecryptFile(string inputFileNamePath, string outputFileNamePath, string cipherkey)
        {
            // Starts true and turns false only in the catch; a null or empty key fails inside the
            // try and is logged like any other error.
            bool result = true;
            try
            {
                // The IV comes from GenIVString on the same key, so decryption only works with the
                // exact key used for encryption.
                var bf = new Blowfish(cipherkey, CipherMode.CBC, GenIVString(cipherkey));
                bf.DecryptFile(inputFileNamePath, outputFileNamePath);
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("We had a problem decrypting {0} to {1} - Description: {2}", inputFileNamePath, outputFileNamePath, ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Encrypt a FILE ith BlowFish
        /// </summary>
        /// <param name="inputFileNamePath">file to encrypt</param>
        /// <param name="outputFileNamePath">encrypted file</param>
        /// <param name="cipherkey">key for the file we want to ecrypt</param>
        /// <returns></returns>
        public bool EncryptFile(string inputFileNamePath, string outputFileNamePath, string cipherkey)
        {
            bool result = true;
            try
            {
                // Same construction as DecryptFile; the two must stay in sync on mode and IV
                // derivation.
                var bf = new Blowfish(cipherkey, CipherMode.CBC, GenIVString(cipherkey));
                bf.EncryptFile(inputFileNamePath, outputFileNamePath);
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("We had a problem encrypting {0} to {1} - Description: {2}", inputFileNamePath, outputFileNamePath, ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Gereira a IV para a encriptação de acordo com a chave que foi passada
        /// </summary>
        /// <param name="cipherkey"></param>
        /// <returns></returns>
        private string GenIVString(string cipherkey)
        {
            // XORs each character with its mirror from the other end, keeping the middle one of an
            // odd-length key; "abc" gives 'a'^'c', 'b', 'c'^'a'. The result is symmetric and as
            // long as the key.
            int index;
            string result = "";
            for (int ctr = 0; ctr < cipherkey.Length; ctr++)
            {
                index = cipherkey.Length - ctr - 1;
                if (index != ctr)
                    result += (char)((byte)cipherkey[ctr] ^ (byte)cipherkey[index]);
                else
                    result += cipherkey[ctr];
            }
            return result;
        }

        /// <summary>
        /// Faz encriptação da chave passada em parametro
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GenerateKey(string key)
        {
            int index;
            char[] tab2;
            var tab1 = new char[26];
            tab2 = new char[26];
            var tab3 = new char[52];
            tab2[0] = '2';
            tab2[1] = '4';
            tab2[2] = '9';
            tab2[3] = '0';
            tab2[4] = '1';
            tab2[5] = '3';
            tab2[6] = '7';
            tab2[7] = '1';
            tab2[8] = '6';
            tab2[9] = '5';
            tab2[10] = '8';
            tab2[11] = '7';
            tab2[12] = '4';
            tab2[13] = '1';
            tab2[14] = '0';
            tab2[15] = '7';
            tab2[16] = '9';
            tab2[17] = '6';
            tab2[18] = '3';
            tab2[19] = '0';
            tab2[20] = '5';
            tab2[21] = '4';
            tab2[22] = '6';
            tab2[23] = '8';
            tab2[24] = '7';
            tab2[25] = '9';
            tab3[0] = 'Z';
            tab3[1] = 'F';
            tab3[2] = 'G';
            tab3[3] = 'M';
            tab3[4] = 'R';
            tab3[5] = 'Q';
            tab3[6] = 'P';
            tab3[7] = 'W';
            tab3[8] = 'S';
            tab3[9] = 'X';
            tab3[10] = 'E';
            tab3[11] = 'V';
            tab3[12] = 'B';
            tab3[13] = 'I';
            tab3[14] = 'N';
            tab3[15] = 'D';
            tab3[16] = 'A';
            tab3[17] = 'H';
            tab3[18] = 'Y';
            tab3[19] = 'J';
            tab3[20] = 'L';
            tab3[21] = 'O';
            tab3[22] = 'C';
            tab3[23] = 'U';
            tab3[24] = 'T';
            tab3[25] = 'K';
            tab3[26] = 'Z';
            tab3[27] = 'F';
            tab3[28] = 'G';
            tab3[29] = 'M';
            tab3[30] = 'R';
            tab3[31] = 'Q';
            tab3[32] = 'P';
            tab3[33] = 'W';
            tab3[34] = 'S';
            tab3[35] = 'X';
            tab3[36] = 'E';
            tab3[37] = 'V';
            tab3[38] = 'B';
            tab3[39] = 'I';
            tab3[40] = 'N';
            tab3[41] = 'D';
            tab3[42] = 'A';
            tab3[43] = 'H';
            tab3[44] = 'Y';
            tab3[45] = 'J';
            tab3[46] = 'L';
            tab3[47] = 'O';
            tab3[48] = 'C';
            tab3[49] = 'U';
            tab3[50] = 'T';
            tab3[51] = 'K';
            // Surrounding spaces and case are ignored, so " abc" and "ABC" produce the same
            // output.
            string s1 = key.Trim().ToUpper();
            StringBuilder sb = new StringBuilder();
            int len = s1.Length;
            if (len == 0)
                return "";
            // Offset from the first and last character codes; "AB" gives 65 × 66 = 4290, and 4290
            // mod 26 = 0. Convert.ToByte throws OverflowException for characters above 255.
            index = Convert.ToByte(s1[0])*Convert.ToByte(s1[len - 1])%26;
            // tab3 repeats its first 26 entries, so a 26-entry window starting at any offset 0..25
            // stays inside its 52 slots.
            for (int ctr = 0; ctr < 26; ctr++)
                tab1[ctr] = tab3[ctr+index];
            // Only A-Z pass through this mapping; digits, punctuation and other characters are
            // dropped.
            for (int ctr = 0; ctr < s1.Length; ctr++)
            {
                byte b = Convert.ToByte(s1[ctr]);
                if ((b >= 65) & (b <= 90))
                    sb.Append(tab1[b - 65]);
            }
            string s2 = sb.ToString();
            sb.Remove(0, sb.Length);
            // Each letter from tab1 is mapped to a digit in tab2 by its position in the alphabet,
            // so the result has one digit per A-Z letter of the trimmed input.
            for (int ctr = 0; ctr < s2.Length; ctr++)
                sb.Append(tab2[Convert.ToByte(s2[ctr]) - 65]);
            return sb.ToString();
        }
   }
}
