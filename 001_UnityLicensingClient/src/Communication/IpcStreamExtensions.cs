using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Communication;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Form-feed framing on a stream, as IpcMessageReader and IpcMessageWriter do it: each message
    /// is its bytes followed by one delimiter byte.
    /// </summary>
    public static class IpcStreamExtensions
    {
        private const byte k_MessageDelimiter = (byte)IpcConst.MessageDelimiter;

        /// <summary>
        /// Yields each message without its delimiter, an empty array for an empty frame, and ends
        /// when a read returns 0 bytes. Bytes after the last delimiter are then dropped.
        /// </summary>
        public static async IAsyncEnumerable<byte[]> GetMessagesAsync(this Stream stream,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Holds the start of a message that spans several reads.
            using var pending = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var bufferLength = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                if (bufferLength == 0)
                    yield break;

                var messageStartIndex = 0;
                for (var i = 0; i < bufferLength; i++)
                {
                    if (buffer[i] != k_MessageDelimiter)
                        continue;

                    pending.Write(buffer, messageStartIndex, i - messageStartIndex);
                    var message = pending.ToArray();
                    pending.SetLength(0);
                    messageStartIndex = i + 1;
                    yield return message;
                }

                if (messageStartIndex < bufferLength)
                    pending.Write(buffer, messageStartIndex, bufferLength - messageStartIndex);
            }
        }

        /// <summary>
        /// Writes the payload and its delimiter in one write, then flushes. When count is null the
        /// payload runs from offset to the end of the array.
        /// </summary>
        public static void WriteMessage(this Stream stream, byte[] bytes, int offset = 0, int? count = null)
            => new IpcMessageWriter(stream).WriteMessage(bytes, offset, count);

        public static Task WriteMessageAsync(this Stream stream, byte[] bytes, int offset = 0, int? count = null,
            CancellationToken ct = default)
            => new IpcMessageWriter(stream).WriteMessageAsync(bytes, offset, count, ct);
    }
}
