/*
 * Frames outgoing messages for the reader's protocol by appending the single delimiter byte to
 * each one, from either a byte range or a string encoded as UTF-8. Every write flushes right away,
 * so the peer sees each message as soon as it is written. The stream is disposed only when the
 * caller asked for it at construction.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Communication
{
    public class IpcMessageWriter : IDisposable
    {
        private readonly Stream m_Stream;

        public char MessageDelimiter => IpcConst.MessageDelimiter;
        public Encoding ByteEncoding => IpcConst.ByteEncoding;

        public IpcMessageWriter(Stream stream, bool disposeStream = false)
        {
            DisposeStream = disposeStream;
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public bool DisposeStream { get; }

        /// <summary>
        /// When count is null, the range runs from offset to the end of the array.
        /// </summary>
        public void WriteMessage(byte[] bytes, int offset = 0, int? count = null)
        {
            var messageBytes = GetMessageBytes(bytes, offset, count);
            m_Stream.Write(messageBytes, 0, messageBytes.Length);
            m_Stream.Flush();
        }

        public async Task WriteMessageAsync(byte[] bytes, int offset = 0, int? count = null, CancellationToken ct = default)
        {
            var messageBytes = GetMessageBytes(bytes, offset, count);
            await m_Stream.WriteAsync(messageBytes, 0, messageBytes.Length, ct);
            await m_Stream.FlushAsync(ct);
        }

        private byte[] GetMessageBytes(byte[] bytes, int offset, int? count)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            // Because offset must be strictly less than the length, an empty array is rejected
            // even with offset 0.
            if (offset < 0 || offset >= bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(offset), offset,
                    $"{nameof(offset)} parameter must be between zero and the size of the {nameof(bytes)} parameter");

            // Example: 5 bytes, offset 2, no count gives c = 3. The frame is 4 bytes: bytes 2 to
            // 4, then the delimiter.
            var c = count ?? bytes.Length - offset;
            if (c < 0 || offset + c > bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(count), offset,
                    $"{nameof(offset)} parameter must be between zero and the size of the {nameof(bytes)} parameter");

            // Delimiter and payload are copied into one array so they go out in a single write
            // call.
            var messageBytes = new byte[c + 1];
            Array.Copy(bytes, offset, messageBytes, 0, c);
            messageBytes[c] = (byte)MessageDelimiter;

            return messageBytes;
        }

        public void WriteMessage(string message)
        {
            // An empty message is refused as well. An empty frame would reach the reader as a
            // zero-length message.
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            // The delimiter is added before encoding. It is below 0x80, so UTF-8 turns it into
            // exactly one byte.
            var bytes = ByteEncoding.GetBytes(message + MessageDelimiter);
            m_Stream.Write(bytes, 0, bytes.Length);
            m_Stream.Flush();
        }

        public async Task WriteMessageAsync(string message)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            var bytes = ByteEncoding.GetBytes(message + MessageDelimiter);
            await m_Stream.WriteAsync(bytes, 0, bytes.Length);
            await m_Stream.FlushAsync();
        }

        public void Dispose()
        {
            if (DisposeStream)
                m_Stream.Dispose();

            GC.SuppressFinalize(this);
        }
    }
}
