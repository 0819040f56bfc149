/*
 * Splits a byte stream into messages at each delimiter byte, yielding each message's bytes without
 * the delimiter. Bytes arrive in 128-byte reads and collect in a memory stream until a delimiter
 * ends the message. A message may span several reads, and one read may hold several messages. The
 * underlying stream is disposed only when the caller asks for it at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Communication
{
    public class IpcMessageReader : IDisposable
    {
        private static readonly ILog k_Log =
            LogManager.GetLogger(Constants.LoggingRepository, typeof(IpcMessageReader).FullName);

        private readonly Stream m_Stream;
        private bool m_IsReading;

        public char MessageDelimiter => IpcConst.MessageDelimiter;
        public System.Text.Encoding ByteEncoding => IpcConst.ByteEncoding;

        public IpcMessageReader(Stream stream, bool disposeStream = false)
        {
            DisposeStream = disposeStream;
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public bool DisposeStream { get; }

        /// <summary>
        /// Because this is an iterator, the single-use check runs when enumeration starts, not at
        /// the call. A second enumeration would compete for the same stream.
        /// </summary>
        public IEnumerable<byte[]> GetMessages()
        {
            if (m_IsReading)
                throw new InvalidOperationException("Cannot call GetMessages more than once.");

            m_IsReading = true;

            using var memoryStream = new MemoryStream();
            var buffer = new byte[128];
            while (true)
            {
                var bufferLength = m_Stream.Read(buffer, 0, buffer.Length);
                if (k_Log.IsDebugEnabled)
                    k_Log.Debug($"{bufferLength} bytes read from client");
                // A zero-byte read ends the sequence. Any bytes still waiting for a delimiter at
                // that point are never yielded.
                if (bufferLength == 0)
                {
                    k_Log.Info("Detected client disconnect");
                    break;
                }

                var messageStartIndex = 0;
                int index;
                for (index = 0; index < bufferLength; index++)
                {
                    // A byte-wise test is enough because UTF-8 never uses bytes below 0x80 inside
                    // multibyte characters. The value 12 can only be the delimiter itself.
                    if (buffer[index] == MessageDelimiter)
                    {
                        if (messageStartIndex < index)
                            memoryStream.Write(buffer, messageStartIndex, index - messageStartIndex);

                        // The length comes from Position, not Length. After the rewind below,
                        // Length still counts a longer earlier message, and the stale tail past
                        // Position must be ignored. Two delimiters in a row yield an empty array.
                        var length = (int)memoryStream.Position;
                        var bytes = new byte[length];
                        Array.Copy(memoryStream.GetBuffer(), bytes, length);
                        yield return bytes;

                        // Rewinding lets the next message overwrite the buffer in place without
                        // reallocating.
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        messageStartIndex = index + 1;
                    }
                }

                // For example, a read of "ab\fcd" yields "ab" and keeps "cd" here, to be joined
                // with the next read.
                if (messageStartIndex < bufferLength)
                    memoryStream.Write(buffer, messageStartIndex, bufferLength - messageStartIndex);
            }
        }

        public void Dispose()
        {
            if (DisposeStream)
                m_Stream.Dispose();
        }
    }
}
