using System;
using System.Net.Sockets;
using System.Text;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class handles read and write transactions on a network I/O stream.
    /// It uses length prefixing, which allows it to have variable length messages.
    /// </summary>
    public class NetworkIO
    {
        /// <summary>
        /// This is the largest length that fits in the eight-digit header.
        /// </summary>
        public static int MAXIMUM_DATA_LENGTH = 99999999; //ie: 8 bytes
        public static int HEADER_LENGTH = 8; //ie: 8 bytes, the same length as the MAXIMUM_DATA_LENGTH

        NetworkStream theStream;
        /// <summary>
        /// This gives the format string "{0:D8}", so a 42-character payload gets the header
        /// "00000042".
        /// </summary>
        readonly string headerLength = @"{0:D" + HEADER_LENGTH + @"}";

        /// <summary>
        /// Create an instance of the NetworkIO class.
        /// </summary>
        /// <param name="stream"></param>
        public NetworkIO(NetworkStream stream)
        {
            theStream = stream;
        }

        #region Public Methods

        /// <summary>
        /// This method blocks waiting for data to be returned on the stream.
        /// </summary>
        /// <returns>A string if data arrives.  Returns null if the stream was closed.</returns>
        public string Read()
        {
            // The result stays null when the header cannot be parsed, as well as when the stream
            // closes or fails.
            string message = null;

            byte[] headerBuffer = new byte[HEADER_LENGTH]; // 8-bytes which allows us to specify an 8 digit length.
            int offset = 0;


            try
            {
                //----------------
                // Read the message prefix which contains its' length (as digits packed to the size of the header array.

                // This is a bit hairy so let me explain why we read partial the stream.
                // If the while loop seems weird it is because the header text is padded prior to writing to the stream to keep all
                // headers a constant size in bytes.  The code is a little bit paranoid in that it avoids a hang if the parser receives
                // a bad header length.

                // As documented in http://msdn.microsoft.com/en-us/library/5yk67hhs(v=vs.80).aspx
                // Read uses a byte[] to read the incoming stream. It will block until something comes in,
                // and then it will read up to buffer.Length bytes into the byte[].
                // The Read() method returns the number of bytes it read into the buffer.
                // If Read returns a 0, that means the socket has been closed.
                while (offset != headerBuffer.Length)
                {
                    // Read may return fewer bytes than asked for, so the header is gathered piece
                    // by piece until all 8 bytes have arrived.
                    int readBytes = theStream.Read(headerBuffer, offset, headerBuffer.Length - offset);
                    // Zero bytes means the peer closed the connection, so the stream is closed and
                    // null returned.
                    if (readBytes == 0)  //connection lost or closed.
                    {
                        // If we read 0 bytes the stream is closed.
                        TraceIt.Singleton.LogInfo("Stream {0} was closed by the client.", theStream.GetHashCode());
                        theStream.Close();
                        return null;
                    }
                    offset += readBytes;
                }

                //----------------
                // Convert the prefix to its' integer value.


                int length;
                // The header is the payload length as ASCII digits, so "00000042" gives 42.
                if (!Int32.TryParse(Encoding.ASCII.GetString(headerBuffer, 0, headerBuffer.Length), out length))
                {
                    // The ArgumentException catch below handles this by closing the stream and
                    // returning null.
                    throw new ArgumentException("An invalid length field prefix was received.");
                }

                //----------------
                // Now read the payload.
                byte[] messageBuffer = new byte[length];
                offset = 0; //reset the offset for the payload.
                // A zero length skips the loop and yields an empty string.
                while (offset != length)
                {
                    // The payload uses the same partial-read handling as the header.
                    int readBytes = theStream.Read(messageBuffer, offset, messageBuffer.Length - offset);
                    if (readBytes == 0)  //connection lost or closed.
                    {
                        TraceIt.Singleton.LogInfo("Stream {0} closed by client.", theStream.GetHashCode());
                        theStream.Close();
                        return null;
                    }
                    offset += readBytes;
                }

                //----------------
                // Convert the payload to a printable string.


                message = Encoding.ASCII.GetString(messageBuffer, 0, messageBuffer.Length);
            }
            catch (System.IO.IOException)
            {
                // This is fairly normal - the client (socket) may go away at any time.  Close the stream and return null.
                TraceIt.Singleton.LogInfo("Socket is closed.");
                theStream.Close();
                message = null;
            }
            catch (ObjectDisposedException)
            {
                // This is fairly normal - if the object is disposed, we return a null - this tells the mainloop to exit.
                TraceIt.Singleton.LogInfo("Stream has been disposed.");
                // The stream is already disposed, so it is not closed again.
                message = null;
            }
            catch (ArgumentException ae)
            {
                TraceIt.Singleton.LogWarn(ae.Message);
                theStream.Close();
            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError("Encountered an error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e);
                theStream.Close();
                message = null;
            }

            return message;
        }

        /// <summary>
        /// This method writes data to the network stream prefixed with its' length.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="errorText"></param>
        /// <returns></returns>
        public bool Write(string payload, ref string errorText)
        {
            bool success = true;

            try
            {
                // The header counts characters, and ASCII encodes each character as one byte, so
                // this equals the payload's byte count. Characters outside ASCII are sent as '?'.
                string header = string.Format(headerLength, payload.Length);
                string message = string.Format(@"{0}{1}", header, payload);
                byte[] contentAsByteArray = Encoding.ASCII.GetBytes(message);
                // Header and payload go out in a single Write call.
                theStream.Write(contentAsByteArray, 0, contentAsByteArray.Length);
            }
            catch (System.IO.IOException ioe)
            {
                success = false;
                // errorText is changed only on failure, and on success it keeps the caller's
                // value.
                errorText = string.Format("Encountered an I/O error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), ioe.Message);
                // Any failure closes the stream, so this instance cannot be used for further
                // writes.
                theStream.Close();
            }
            catch (Exception e)
            {
                success = false;
                errorText = string.Format("Encountered an error. Stream {0} closed. Description: {1}", theStream.GetHashCode(), e.Message);
                theStream.Close();
            }

            return success;
        }

        #endregion
    }
}
