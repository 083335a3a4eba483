/*
 * Implements the Blowfish block cipher on 8-byte blocks and uses it to encrypt or decrypt whole
 * files in ECB, CBC, CFB or OFB mode. A constructor expands the key into the P array and S boxes
 * through CoreKeySetup, which runs the cipher itself, and can fold an IV string into 8 bytes.
 * EncryptFile and DecryptFile stream a file in 4096-byte chunks through EncryptBuffer and
 * DecryptBuffer. Those copy each block into the shared coreContext buffer, apply the mode, and
 * copy it back. The mode code converts bytes to big-endian words around the core rounds via
 * EndianEncBlock and EndianDecBlock. initVector holds the chaining value and is restored from
 * loadedVector at the start of each file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Telderix.Applications.Common
{
    internal class EBlowfishKeyError : Exception
    {
        public EBlowfishKeyError(string str) : base(str)
        {
        }
    }

    internal class EBlowfishFileError : Exception
    {
        public EBlowfishFileError(string str) : base(str)
        {
        }
    }

    internal class EBlowfishCrypt : Exception
    {
        public EBlowfishCrypt(string str) : base(str)
        {
        }
    }

/// <summary>
/// Blowfish Encryption and Decryption class, based on Bruce Schneier's "Block Cipher" Algorithm.
/// </summary>
    internal class Blowfish
    {
        private const int ROUNDS = 16;
        private const int BLOCK_SIZE = 8;
        /// <summary>
        /// 4096 bytes, a whole number of blocks, so only the chunk that reaches end of file needs
        /// padding.
        /// </summary>
        private const int BUFFER_SIZE = BLOCK_SIZE*512;
        private const int MAX_BYTES = 56;

        /// <summary>
        /// Working chaining value; the mode code overwrites it after every block.
        /// </summary>
        private byte[] initVector = new byte[BLOCK_SIZE];
        /// <summary>
        /// Copy of the IV as loaded, used to restart chaining at the start of each file operation.
        /// </summary>
        private byte[] loadedVector = new byte[BLOCK_SIZE];

        /// <summary>
        /// 18 subkeys: P[0] and P[17] whiten the halves, P[1]..P[16] feed the 16 rounds.
        /// </summary>
        private uint[] P;
        private uint[,] S;

        /// <summary>
        /// Fields are declared in reverse, so on a little-endian machine Byte0 sits at offset 3 and
        /// is the most significant byte of the overlaid word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SingleBytes
        {
            public byte Byte3;
            public byte Byte2;
            public byte Byte1;
            public byte Byte0;
        };

        /// <summary>
        /// Overlays a 32-bit word with its four bytes so the round function and byte flips can
        /// reach either view.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        private struct DoublWord
        {
            [FieldOffset(0)] public uint lword;
            [FieldOffset(0)] public SingleBytes w;
        };

        /// <summary>
        /// Both references sit at offset 0, so LongBuffer points to the same 8-byte array as
        /// ByteBuffer; LongBuffer[0] and [1] read and write bytes 0-3 and 4-7 as words in machine
        /// byte order.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct CoreContext
        {
            [FieldOffset(0)] public byte[] ByteBuffer;
            [FieldOffset(0)] public uint[] LongBuffer;
        };

        private CipherMode cipherMode;
        private bool KeyInit, IVInit;
        /// <summary>
        /// Scratch block used by CBC, CFB and OFB to keep input bytes while ByteBuffer is reused.
        /// </summary>
        private byte[] tempBuffer = new byte[BLOCK_SIZE];
        private CoreContext coreContext = new CoreContext();

        /// <summary>
        /// InitialiseString replaces P and S with key-expanded copies; coreContext is only needed
        /// afterwards, for data blocks.
        /// </summary>
        public Blowfish(string cipherKey)
        {
            P = new uint[ROUNDS + 2];
            S = new uint[4, 256];
            InitialiseString(cipherKey);
            coreContext.ByteBuffer = new byte[BLOCK_SIZE];
        }

        /// <summary>
        /// Without this overload cipherMode keeps its default value and is not set to any mode.
        /// </summary>
        public Blowfish(string cipherKey, CipherMode cm) : this(cipherKey)
        {
            cipherMode = cm;
        }

        public Blowfish(string cipherKey, CipherMode cm, string IVString) : this(cipherKey, cm)
        {
            LoadIVString(IVString);
        }

        /// <summary>
        /// ECB needs only a key; every other mode also needs an IV loaded through LoadIVString.
        /// </summary>
        private void CheckKeys()
        {
            if (!KeyInit)
                throw new EBlowfishKeyError("Cipher key not set");
            if ((cipherMode != CipherMode.ECB) && !IVInit)
                throw new EBlowfishKeyError("Intialisation vector not set");
        }

        /// <summary>
        /// Each character is cast to a byte, so only its low 8 bits enter the key; a null key
        /// throws before KeyInit is set again.
        /// </summary>
        public void InitialiseString(string key)
        {
            KeyInit = false;
            // Length is counted in characters, which equal bytes after the cast, so 1 to 56
            // characters are accepted.
            if ((key.Length < 1)|(key.Length > MAX_BYTES))
                throw new EBlowfishKeyError("Cipher key must be between 1 and 56 bytes");

            Array.Clear(P, 0, P.Length - 1);
            Array.Clear(S, 0, S.Length - 1);

            // Only the first key.Length bytes are read, because CoreKeySetup indexes modulo
            // keyLength.
            byte[] buf = new byte[256];
            for (int c = 0; c < key.Length; c++)
                buf[c] = (byte) key[c];

            CoreKeySetup(buf, key.Length);
            KeyInit = true;
        }

        /// <summary>
        /// keyLength must be from 1 to keyArray.Length: zero divides by zero in the modulo, and a
        /// larger value reads past the key bytes.
        /// </summary>
        public void CoreKeySetup(byte[] keyArray, int keyLength)
        {
            // Clone gives this instance private copies, so XORing in the key leaves the shared
            // initial tables unchanged.
            P = BlowfishSubKeys.TempP.Clone() as uint[];
            S = BlowfishSubKeys.TempS.Clone() as uint[, ];

            const int newMaxRound = ROUNDS + 2; // 18
            int cnt = 0;
            uint temp;
            for (int i = 0; i < newMaxRound; i++)
            {
                // Builds one big-endian word from four key bytes, wrapping around the key; with a
                // 3-byte key the first word is key[0],key[1],key[2],key[0] and cnt then becomes 4
                // % 3 = 1.
                temp = (uint) keyArray[(cnt + 3)%keyLength];
                temp += ((uint) keyArray[(cnt + 2)%keyLength] << 8);
                temp += ((uint) keyArray[(cnt + 1)%keyLength] << 16);
                temp += ((uint) keyArray[cnt] << 24);
                P[i] = P[i] ^ temp;
                cnt = (cnt + 4)%keyLength;
           }

            // Key expansion starts from an all-zero block, and each encryption below takes the
            // previous output as input.
            DoublWord tempWord = new DoublWord();
            tempWord.lword = 0;
            DoublWord tempWord2 = new DoublWord();
            tempWord2.lword = 0;

            cnt = 0;
            // Nine chained encryptions replace P two words at a time, so later subkeys depend on
            // the already replaced ones.
            while (cnt < newMaxRound) // 18
            {
                CoreBlockEncrypt(ref tempWord, ref tempWord2);
                P[cnt] = tempWord.lword;
                P[cnt + 1] = tempWord2.lword;
                cnt += 2;
            }

            // 4 boxes × 128 encryptions fill the 1024 S entries, continuing the chain left by the
            // P loop.
            for (int ctr = 0; ctr < 4; ctr++)
            {
                cnt = 0;
                while (cnt < 256)
                {
                    CoreBlockEncrypt(ref tempWord, ref tempWord2);
                    S[ctr, cnt] = tempWord.lword;
                    S[ctr, cnt + 1] = tempWord2.lword;
                    cnt += 2;
                }
            }
        }

        /// <summary>
        /// Folds every IV character into 8 bytes by XOR at position mod 8, so with a 10-character
        /// string byte 0 gets chars 0 and 8 and byte 1 gets chars 1 and 9; an empty string yields a
        /// zero IV but still marks it as set.
        /// </summary>
        private void LoadIVString(string IVString)
        {
            Array.Clear(initVector, 0, initVector.Length);

            for (int ctr = 0; ctr < IVString.Length; ctr++)
                initVector[ctr & 7] ^= (byte) IVString[ctr];
            Array.Copy(initVector, loadedVector, BLOCK_SIZE);
            IVInit = true;
        }

        /// <summary>
        /// C# precedence makes this ((S0 + S1) ^ S2) + S3, with all additions wrapping modulo 2^32.
        /// </summary>
        private uint Feistel(DoublWord dw)
        {
            uint b0, b1, b2, b3, ret;

            b0 = dw.w.Byte0;
            b1 = dw.w.Byte1;
            b2 = dw.w.Byte2;
            b3 = dw.w.Byte3;

            ret = (S[0, b0] + S[1, b1] ^ S[2, b2])+ S[3, b3];
            return ret;
        }

        /// <summary>
        /// Each loop pass does two rounds, so the halves swap roles without moving; after
        /// P[1]..P[16], P[17] whitens Xr and the final swap gives the output order.
        /// </summary>
        private void CoreBlockEncrypt(ref DoublWord Xl, ref DoublWord Xr)
        {
            Xl.lword ^= P[0];
            const int MAX = 8;
            for (int ctr = 1; ctr <= MAX*2; ctr += 2)
            {
                Xr.lword ^= Feistel(Xl) ^ P[ctr];
                Xl.lword ^= Feistel(Xr) ^ P[ctr + 1];
            }

            Xr.lword ^= P[ROUNDS + 1];
            var t = Xl.lword;
            Xl.lword = Xr.lword;
            Xr.lword = t;
        }

        /// <summary>
        /// Mirror of CoreBlockEncrypt: P[17] first, P[16] down to P[1] in pairs, P[0] last, which
        /// undoes the encryption exactly.
        /// </summary>
        private void CoreBlockDecrypt(ref DoublWord Xl, ref DoublWord Xr)
        {
            Xl.lword ^= P[ROUNDS + 1];
            const int MAX = ROUNDS;
            const int MIN = 1;
            for (int ctr = MAX; ctr >= MIN*2; ctr -= 2)
            {
                Xr.lword ^= Feistel(Xl) ^ P[ctr];
                Xl.lword ^= Feistel(Xr) ^ P[ctr - 1];
            }

            Xr.lword ^= P[0];
            var t = Xl.lword;
            Xl.lword = Xr.lword;
            Xr.lword = t;
        }

        /// <summary>
        /// Reverses each 4-byte group; on a little-endian machine bytes 01 02 03 04 read as word
        /// 0x04030201 and become 0x01020304, a big-endian read.
        /// </summary>
        private void FlipBefore(ref DoublWord xl, ref DoublWord xr)
        {
            var flip = new DoublWord();

            flip.lword = coreContext.LongBuffer[0];
            xl.w.Byte3 = flip.w.Byte0;
            xl.w.Byte2 = flip.w.Byte1;
            xl.w.Byte1 = flip.w.Byte2;
            xl.w.Byte0 = flip.w.Byte3;

            flip.lword = coreContext.LongBuffer[1];
            xr.w.Byte3 = flip.w.Byte0;
            xr.w.Byte2 = flip.w.Byte1;
            xr.w.Byte1 = flip.w.Byte2;
            xr.w.Byte0 = flip.w.Byte3;
        }

        /// <summary>
        /// Inverse of FlipBefore: writes each word back to the buffer in big-endian byte order.
        /// </summary>
        private void FlipAfter(ref DoublWord xl, ref DoublWord xr)
        {
            var flip = new DoublWord();

            flip.w.Byte3 = xl.w.Byte0;
            flip.w.Byte2 = xl.w.Byte1;
            flip.w.Byte1 = xl.w.Byte2;
            flip.w.Byte0 = xl.w.Byte3;
            coreContext.LongBuffer[0] = flip.lword;

            flip.w.Byte3 = xr.w.Byte0;
            flip.w.Byte2 = xr.w.Byte1;
            flip.w.Byte1 = xr.w.Byte2;
            flip.w.Byte0 = xr.w.Byte3;
            coreContext.LongBuffer[1] = flip.lword;
        }

        /// <summary>
        /// Encrypts coreContext.ByteBuffer in place.
        /// </summary>
        private void EndianEncBlock()
        {
            var Ldw = new DoublWord();
            var Rdw = new DoublWord();

            FlipBefore(ref Ldw, ref Rdw);
            CoreBlockEncrypt(ref Ldw, ref Rdw);
            FlipAfter(ref Ldw, ref Rdw);
        }

        private void EndianDecBlock()
        {
            var Ldw = new DoublWord();
            var Rdw = new DoublWord();

            FlipBefore(ref Ldw, ref Rdw);
            CoreBlockDecrypt(ref Ldw, ref Rdw);
            FlipAfter(ref Ldw, ref Rdw);
        }

        /// <summary>
        /// Each case expects a plaintext block in ByteBuffer, leaves the ciphertext there and
        /// advances initVector for the next block.
        /// </summary>
        private void EncryptBlockMode()
        {
            switch (cipherMode)
            {
                // XOR with the previous ciphertext (the IV at first), encrypt, then keep this
                // ciphertext as the next chaining value.
                case (CipherMode.CBC):
                    {
                        for (int ctr = 0; ctr < BLOCK_SIZE; ctr++)
                            coreContext.ByteBuffer[ctr] ^= initVector[ctr];

                        EndianEncBlock();
                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);
                        break;
                    }
                case (CipherMode.ECB):
                    {
                        EndianEncBlock();
                        break;
                    }
                // Keystream is E(IV); ciphertext = plaintext XOR keystream, and that ciphertext
                // becomes the next IV.
                case (CipherMode.CFB):
                    {
                        Array.Copy(coreContext.ByteBuffer, tempBuffer, BLOCK_SIZE);
                        Array.Copy(initVector, coreContext.ByteBuffer, BLOCK_SIZE);
                        EndianEncBlock();
                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);
                        Array.Copy(tempBuffer, coreContext.ByteBuffer, BLOCK_SIZE);

                        for (int ctr = 0; ctr < BLOCK_SIZE; ctr++)
                            coreContext.ByteBuffer[ctr] ^= initVector[ctr];

                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);

                        break;
                    }
                // The IV advances to E(IV) regardless of the data, so encryption and decryption
                // run the same steps.
                case (CipherMode.OFB):
                    {
                        Array.Copy(coreContext.ByteBuffer, tempBuffer, BLOCK_SIZE);
                        Array.Copy(initVector, coreContext.ByteBuffer, BLOCK_SIZE);
                        EndianEncBlock();
                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);

                        for (int i = 0; i < BLOCK_SIZE; i++)
                            coreContext.ByteBuffer[i] = (byte) (tempBuffer[i] ^ initVector[i]);
                        break;
                    }
            }
        }

        private void DecryptBlockMode()
        {
            switch (cipherMode)
            {
                // The ciphertext is saved first because it becomes the next chaining value once
                // the block has been decrypted in place.
                case (CipherMode.CBC):
                    {
                        Array.Copy(coreContext.ByteBuffer, tempBuffer, BLOCK_SIZE);
                        EndianDecBlock();
                        for (int ctr = 0; ctr < BLOCK_SIZE; ctr++)
                            coreContext.ByteBuffer[ctr] ^= initVector[ctr];

                        Array.Copy(tempBuffer, initVector, BLOCK_SIZE);
                        break;
                    } // CBC - CipherBlockChaining
                case (CipherMode.ECB):
                    {
                        EndianDecBlock();
                        break;
                    } // ECB - ElectronicCookBook
                // CFB decryption also runs the cipher forward to regenerate the keystream from the
                // IV.
                case (CipherMode.CFB):
                    {
                        Array.Copy(coreContext.ByteBuffer, tempBuffer, BLOCK_SIZE);
                        Array.Copy(initVector, coreContext.ByteBuffer, BLOCK_SIZE);
                        EndianEncBlock();
                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);
                        Array.Copy(tempBuffer, coreContext.ByteBuffer, BLOCK_SIZE);

                        for (int ctr = 0; ctr < BLOCK_SIZE; ctr++)
                            coreContext.ByteBuffer[ctr] ^= initVector[ctr];

                        // The next IV is the received ciphertext block, saved in tempBuffer, not
                        // the recovered plaintext.
                        Array.Copy(tempBuffer, initVector, BLOCK_SIZE);
                        break;
                    } // CFB - CipherFeedBack
                case (CipherMode.OFB):
                    {
                        Array.Copy(coreContext.ByteBuffer, tempBuffer, BLOCK_SIZE);
                        Array.Copy(initVector, coreContext.ByteBuffer, BLOCK_SIZE);
                        EndianEncBlock();
                        Array.Copy(coreContext.ByteBuffer, initVector, BLOCK_SIZE);

                        for (int i = 0; i < BLOCK_SIZE; i++)
                            coreContext.ByteBuffer[i] = (byte) (tempBuffer[i] ^ initVector[i]);
                        break;
                    } // OFB - OutputFeedBack
            }
        }

        public void DecryptFile(string inputFileName, string outputFileName)
        {
            int bytesRead;
            // Runs outside the try, so a missing key or IV surfaces as EBlowfishKeyError rather
            // than EBlowfishCrypt.
            CheckKeys();
            // Restarting from the loaded IV lets the same instance process several files, each
            // chained from the same start.
            Array.Copy(loadedVector, initVector, BLOCK_SIZE);

            try
            {
                using (var fsi = new FileStream(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var fso = new FileStream(outputFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        // Sized like the encryptor's buffer, although decryption never writes past
                        // bytesRead.
                        var dataBuffer = new byte[BUFFER_SIZE + BLOCK_SIZE];

                        while ((bytesRead = fsi.Read(dataBuffer, 0, BUFFER_SIZE)) > 0)
                        {
                            DecryptBuffer(bytesRead, dataBuffer);
                            // The chunk that reaches end of file ends in padding whose last byte
                            // gives its length; if that byte is 3, the last 3 bytes are not
                            // written.
                            if (fsi.Position == fsi.Length)
                                bytesRead -= dataBuffer[bytesRead - 1];

                            fso.Write(dataBuffer, 0, bytesRead);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O or cipher error is wrapped, with the inner exception's full text in the
                // message.
                throw new EBlowfishCrypt(String.Format("File decryption failed: {0}", ex));
            }
        }

        /// <summary>
        /// Assumes length is a whole number of blocks, as EncryptFile writes; the do-while handles
        /// at least one block.
        /// </summary>
        private void DecryptBuffer(int length, byte[] dataBuffer)
        {
            CheckKeys();

            int ctr = 0;
            do
            {
                Array.Copy(dataBuffer, ctr, coreContext.ByteBuffer, 0, BLOCK_SIZE);
                DecryptBlockMode();
                Array.Copy(coreContext.ByteBuffer, 0, dataBuffer, ctr, BLOCK_SIZE);
                ctr += BLOCK_SIZE;
            } while (ctr < length);
        }

        public void EncryptFile(string inputFileName, string outputFileName)
        {
            int bytesRead;
            CheckKeys();
            // Restores the loaded IV so each file starts its chain from the same value.
            Array.Copy(loadedVector, initVector, BLOCK_SIZE);

            try
            {
                using (var fsi = new FileStream(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var fso = new FileStream(outputFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        // The extra BLOCK_SIZE bytes leave room for up to 8 pad bytes after a full
                        // 4096-byte final chunk.
                        var dataBuffer = new byte[BUFFER_SIZE + BLOCK_SIZE];

                        while ((bytesRead = fsi.Read(dataBuffer, 0, BUFFER_SIZE)) > 0)
                        {
                            // Padding is added only on the read that reaches end of file; an empty
                            // input file never enters the loop and produces an empty output.
                            byte padBytes = 0;
                            if (fsi.Position == fsi.Length)
                            {
                                // Always 1 to 8 bytes, each holding the pad count: a final read of
                                // 4093 bytes gets 3 bytes of value 3, and one of 4096 gets a full
                                // block of eights.
                                padBytes = (byte) (BLOCK_SIZE - bytesRead%BLOCK_SIZE);
                                for (int ctr = bytesRead; ctr < bytesRead + padBytes; ctr++)
                                    dataBuffer[ctr] = padBytes;
                            }
                            EncryptBuffer(bytesRead + padBytes, dataBuffer);
                            fso.Write(dataBuffer, 0, bytesRead + padBytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new EBlowfishCrypt(String.Format("File encryption failed: {0}", ex));
            }
        }

        /// <summary>
        /// length is a multiple of 8 after padding; each block is encrypted in order so the mode's
        /// chaining carries from one block to the next.
        /// </summary>
        private void EncryptBuffer(int length, byte[] dataBuffer)
        {
            CheckKeys();

            int ctr = 0;
            do
            {
                Array.Copy(dataBuffer, ctr, coreContext.ByteBuffer, 0, BLOCK_SIZE);
                EncryptBlockMode();
                Array.Copy(coreContext.ByteBuffer, 0, dataBuffer, ctr, BLOCK_SIZE);
                ctr += BLOCK_SIZE;
            } while (ctr < length);
        }

    }
}
