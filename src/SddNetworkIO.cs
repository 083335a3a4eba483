/*
 * Exchanges length-prefixed Sdd packets over a NetworkStream. WriteSdd sends an eight-digit ASCII
 * length header followed by the serialized bytes. ReadSdd reads that header, then exactly that
 * many bytes, and rebuilds an Sdd. Both methods share the stream passed to the constructor and
 * close it on most failures, so after a failed call the instance cannot carry further traffic.
 * Errors go either to the trace log or, for ReadSdd, into a string the caller supplies.
 */
namespace Telderix.Applications.Common {
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Windows.Forms;

    public class SddNetworkIO {
        NetworkStream theStream;
        /// <summary>
        /// Composite format "{0:D8}", built from HEADER_LENGTH, so WriteSdd zero-pads lengths to
        /// the width ReadSdd expects; for example 1234 becomes "00001234".
        /// </summary>
        private string hdrLength = String.Concat("{0:D", HEADER_LENGTH, "}");
        private const int HEADER_LENGTH = 8;
        private const int READ_CHUNK_SIZE = 8192;

        public SddNetworkIO(NetworkStream stream) {
            theStream = stream;
            // -1 is an infinite timeout, so each Read in ReadSdd blocks until data arrives or the
            // peer closes the connection.
            stream.ReadTimeout = -1;
        }

        /// <summary>
        /// Passes null as the error text, which makes ReadSdd send any failure to the trace log
        /// instead of returning it.
        /// </summary>
        public Sdd ReadSdd() {
            string errorText = null;
            return ReadSdd(ref errorText);
        }

        /// <summary>
        /// Read an SDD from a network stream. It is assumed here that
        /// the stream is operating in synchronous mode. Each packet is
        /// preceded by a fixed length ASCII header holding its length.
        /// </summary>
        public Sdd ReadSdd(ref string errorText) {
            // errorText selects how failures are reported: null logs each one through TraceIt,
            // while non-null is overwritten with the message and nothing is logged. On success
            // errorText is left as it was, and every failure path returns null.
            Sdd sdd;

            // Get the length of the stream.
            byte[] lengthHeader = new byte[HEADER_LENGTH];
            int totalBytesRead = 0;

            try {
                int bytesRead;
                // A single Read may return fewer bytes than asked for, so the loop keeps reading
                // into the rest of the header until all eight bytes have arrived.
                while (totalBytesRead != lengthHeader.Length) {
                    bytesRead = theStream.Read(lengthHeader, totalBytesRead, lengthHeader.Length - totalBytesRead);

                    // bytesRead is 0 when the client closes the connection.
                    if (bytesRead == 0) {
                        if (errorText == null) {
                            TraceIt.Singleton.LogInfo("Stream {0} was closed by the client.", theStream.GetHashCode());
                        } else {
                            errorText = string.Format("Stream {0} was closed by the client.", theStream.GetHashCode());
                        }

                        theStream.Close();
                        return null;
                    }

                    totalBytesRead = totalBytesRead + bytesRead;
                }

                String lengthText = Encoding.ASCII.GetString(lengthHeader, 0, lengthHeader.Length);
                // A header that is not a decimal number makes int.Parse throw, and the general
                // catch then closes the stream and returns null. For a length of zero the chunk is
                // empty, the loop below never runs, and Sdd.FromBuffer receives an empty array.
                int packetLength = int.Parse(lengthText);

                byte[] sddBuffer;

                // Read the packet in chunks so that memory grows only with the data actually received.
                byte[] chunk = new byte[Math.Min(packetLength, READ_CHUNK_SIZE)];
                using (System.IO.MemoryStream received = new System.IO.MemoryStream()) {
                    totalBytesRead = 0;
                    while (totalBytesRead != packetLength) {
                        bytesRead = theStream.Read(chunk, 0, Math.Min(chunk.Length, packetLength - totalBytesRead));
                        // bytesRead is 0 when the client closes the connection.
                        if (bytesRead == 0) {
                            if (errorText == null) {
                                TraceIt.Singleton.LogInfo("Stream {0} closed by client.", theStream.GetHashCode());
                            } else {
                                errorText = string.Format("Stream {0} closed by client.", theStream.GetHashCode());
                            }

                            theStream.Close();
                            return null;
                        }

                        received.Write(chunk, 0, bytesRead);
                        totalBytesRead = totalBytesRead + bytesRead;
                    }

                    sddBuffer = received.ToArray();
                }

                // Reached only after exactly packetLength bytes have been collected.
                sdd = Sdd.FromBuffer(sddBuffer);
            } catch (System.IO.IOException) {
                // Read throws IOException when the underlying socket fails or is closed; the
                // stream is closed and null is returned.
                if (errorText == null) {
                    TraceIt.Singleton.LogInfo("Socket is closed.");
                } else {
                    errorText = "Socket is closed.";
                }

                theStream.Close();
                sdd = null;

            } catch (ObjectDisposedException) {
                // The stream is not closed in this branch because it has already been disposed.
                if (errorText == null) {
                    TraceIt.Singleton.LogInfo("Stream has been disposed.");
                } else {
                    errorText = "Stream has been disposed.";
                }

                sdd = null;
            } catch (Exception e) {
                if (errorText == null) {
                    TraceIt.Singleton.LogError("Encountered an error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e);
                } else {
                    errorText = string.Format("Encountered an error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e);
                }

                theStream.Close();
                sdd = null;
            }

            return sdd;
        }

        /// <summary>
        /// Returns true when both header and body were written. On failure it returns false, stores
        /// the error text in sdd.Response and closes the stream.
        /// </summary>
        public bool WriteSdd(Sdd sdd) {
            bool ret = true;

            try {
                byte[] packet = Sdd.ToBuffer(sdd);
                int packetLength = packet.Length;
                // Convert into a byte stream
                string header = String.Format(hdrLength, packetLength);
                byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                // The header is written before the body, and the reader relies on this order to
                // learn how many body bytes follow.
                theStream.Write(headerBytes, 0, headerBytes.Length);
                theStream.Write(packet, 0, packet.Length);
            } catch (System.IO.IOException e) {
                ret = false;
                sdd.Response = System.String.Format("Encountered an I/O error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e.Message);
                theStream.Close();
            } catch (Exception e) {
                ret = false;
                sdd.Response = String.Format("Encountered an error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e.Message);
                theStream.Close();
            }

            return ret;
        }
    }
}
