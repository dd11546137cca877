/*
 * Parses HTTP messages one step at a time as they arrive in arbitrary byte slices from one TCP
 * connection, and hands each completed message to an IHTTPDocumentReceiver. ProcessBytes appends
 * to a pending buffer and runs a state machine: first the start line, then header fields into a
 * dictionary, then at the blank line ProcessCRLF chooses a Content-Length, chunked or read-to-end
 * body, whose bytes collect in a second buffer. FinalizeBodyProcessing turns the collected bytes
 * into an HTTPBody, switches to READY and calls the receiver. ProcessBytesInternal parses a
 * self-contained part that starts at its header fields, and EndProcessingBytes flushes what
 * remains when no more data will come.
 */
using ENetClient.Communication.Http.Element;
using System;
using System.Collections.Generic;
using System.Text;

namespace ENetClient.Communication.Http
{
    public class HTTPReader
    {
        public HTTPReader(System.Net.Sockets.TcpClient tcpClient, IHTTPDocumentReceiver documentReceiver)
        {
            this.m_tcpClient = tcpClient;
            this.m_documentReceiver = documentReceiver;
        }

        private const string STR_CONTENT_LENGTH_CANT_BE_LESS_THAN_ZERO = "Content length can't be less than 0!";
        private System.Net.Sockets.TcpClient m_tcpClient;
        /// <summary>
        /// Raw bytes received but not yet consumed by the state machine; after a message completes,
        /// any surplus stays here for GetRemainingBytes.
        /// </summary>
        private ByteBuffer m_byteBuffer = new ByteBuffer();
        private HTTPHeader m_header = new HTTPHeader();
        private IDictionary<string, string> m_properties = new Dictionary<string, string>();
        /// <summary>
        /// Body bytes collected so far, including the data of every chunk of a chunked message.
        /// </summary>
        private ByteBuffer m_bodyBuffer = new ByteBuffer();
        private IHTTPDocumentReceiver m_documentReceiver;
        private HTTPReader.State m_state;
        /// <summary>
        /// The state that was active when the blank line was seen; the PROCESSING_CRLF step uses it
        /// to decide whether to start the body.
        /// </summary>
        private HTTPReader.State m_lastState;
        /// <summary>
        /// Body bytes still expected: the Content-Length or the current chunk size, 0 when nothing
        /// more is expected, and negative meaning read until the input ends.
        /// </summary>
        private int m_remainingBytesToRead;
        /// <summary>
        /// True while a chunked Transfer-Encoding is being read, and cleared once the zero-size
        /// chunk arrives.
        /// </summary>
        private bool m_hasChunk;

        public bool IsReady()
        {
            return this.m_state == HTTPReader.State.READY;
        }

        /// <summary>
        /// PROCESSING_CRLF counts as body processing because it is the step between the header
        /// block and the body data, and between chunks.
        /// </summary>
        public bool IsProcessingBody()
        {
            return this.m_state == HTTPReader.State.PROCESSING_BODY || this.m_state == HTTPReader.State.PROCESSING_CRLF;
        }

        public byte[] GetRemainingBytes()
        {
            return this.m_byteBuffer.GetBytes();
        }

        public void EndProcessingBytes()
        {
            // Acts only when the body runs to the end of input or a body is mid-read. All pending
            // bytes are then taken as body and the message is completed, even if a Content-Length
            // was not reached.
            if (this.m_remainingBytesToRead < 0 || this.m_state == HTTPReader.State.PROCESSING_BODY)
            {
                if (this.m_byteBuffer.HasBytes())
                {
                    var bytes = this.m_byteBuffer.GetBytes();
                    this.m_bodyBuffer.AddBytes(bytes);
                    this.m_byteBuffer.Clear();
                }
                this.FinalizeBodyProcessing();
            }
        }

        public void ProcessBytesInternal(byte[] bytes)
        {
            // Starting at PROCESSING_ATTRIBUTES skips the start line, so the bytes must begin with
            // header fields.
            this.m_state = HTTPReader.State.PROCESSING_ATTRIBUTES;
            this.m_remainingBytesToRead = -1; // a part without Content-Length runs to the end of its bytes
            this.ProcessBytes(bytes, bytes.Length);
            this.EndProcessingBytes();
        }

        public void ProcessBytes(byte[] bytes, int length)
        {
            // Only the first length bytes of the slice are appended, so a reused receive buffer
            // can be passed along with its fill count.
            this.m_byteBuffer.AddBytesCounted(length, bytes);
            // While a known body or chunk is larger than what is buffered, nothing is parsed and
            // the bytes accumulate until the whole amount is present. With no size set (0 or
            // negative) this never returns early.
            if (this.m_remainingBytesToRead > this.m_byteBuffer.GetBytes().Length)
            {
                return;
            }
            byte[] line;
            var loop = true;
            // Each state sets loop when it made progress, so one call keeps parsing until the
            // buffer holds no further complete step.
            while (loop)
            {
                loop = false;
                switch (this.m_state)
                {
                    // The first non-empty line is the start line (request or status line), after
                    // which the state moves on to header fields.
                    case State.PROCESSING_HEADER:
                        line = this.m_byteBuffer.ReadLine();
                        if (line != null)
                        {
                            if (line.Length != 0)
                            {
                                this.m_header.FromBytes(line);
                                this.m_state = HTTPReader.State.PROCESSING_ATTRIBUTES;
                            }
                            else
                            {
                                this.ProcessCRLF();
                            }
                            loop = true;
                        }
                        break;
                    // Each non-empty line is one header field, and the empty line that ends the
                    // block triggers ProcessCRLF to choose how the body is read.
                    case State.PROCESSING_ATTRIBUTES:
                        line = this.m_byteBuffer.ReadLine();
                        if (line != null)
                        {
                            if (line.Length != 0)
                            {
                                HTTPAttributeManager.FromBytes(this.m_properties, line);
                            }
                            else
                            {
                                this.ProcessCRLF();
                            }
                            loop = true;
                        }
                        break;
                    // Covers PROCESSING_CRLF and READY. It peeks without consuming, and once data
                    // or a blank line is present it moves to the chunk-size line or the body,
                    // provided the blank line came after the header fields.
                    default:
                        line = this.m_byteBuffer.ShowLine();
                        if (line != null || this.m_byteBuffer.HasBytes())
                        {
                            if (this.m_byteBuffer.HasBytes() || (line != null && line.Length == 0))
                            {
                                if (this.m_lastState == HTTPReader.State.PROCESSING_ATTRIBUTES)
                                {
                                    if (this.m_hasChunk)
                                    {
                                        this.m_state = HTTPReader.State.PROCESSING_CHUNK_HEADER;
                                    }
                                    else
                                    {
                                        this.m_state = HTTPReader.State.PROCESSING_BODY;
                                    }
                                }
                                // In chunked mode, a CRLF at the front is the terminator after
                                // chunk data. It is dropped and the state stays PROCESSING_CRLF,
                                // so the next pass goes back to reading a chunk-size line.
                                if (this.m_hasChunk && line != null && line.Length == 0)
                                {
                                    this.m_byteBuffer.RemoveAnteriorBytes(2);
                                    this.m_remainingBytesToRead -= 2;
                                    this.m_state = HTTPReader.State.PROCESSING_CRLF;
                                }
                            }
                            loop = true;
                        }
                        else if (!this.m_hasChunk && this.m_remainingBytesToRead == 0)
                        {
                            this.FinalizeBodyProcessing();
                        }
                        break;
                    // A chunk-size line is hex, possibly followed by ;extensions, which are cut
                    // off: 1a;name=x gives 26 bytes to read.
                    case State.PROCESSING_CHUNK_HEADER:
                        line = this.m_byteBuffer.ReadLine();
                        if (line != null)
                        {
                            var lineString = Encoding.UTF8.GetString(line);
                            int semicolon = lineString.IndexOf(";");
                            if (semicolon > -1)
                            {
                                lineString = lineString.Substring(0, semicolon);
                            }
                            if (System.Int32.TryParse(lineString, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out this.m_remainingBytesToRead) && this.m_remainingBytesToRead == 0)
                            {
                                this.m_hasChunk = false;
                                this.m_byteBuffer.ReadLine();
                            }
                            this.m_state = HTTPReader.State.PROCESSING_BODY;
                            loop = true;
                        }
                        break;
                    case State.PROCESSING_BODY:
                        // Moves at most the expected count of pending bytes into the body buffer;
                        // any surplus stays pending for the next chunk or the next message.
                        if (this.m_remainingBytesToRead > 0)
                        {
                            var bodyBytes = this.m_byteBuffer.GetBytes();
                            var difference = bodyBytes.Length - this.m_remainingBytesToRead;
                            // If no more pending bytes are buffered than needed, all of them are
                            // taken: with 40 needed and 30 buffered, 10 are still expected.
                            if (difference <= 0)
                            {
                                this.m_bodyBuffer.AddBytes(bodyBytes);
                                this.m_byteBuffer.Clear();
                                this.m_remainingBytesToRead -= bodyBytes.Length;
                                if (!this.m_hasChunk && this.m_remainingBytesToRead == 0)
                                {
                                    this.FinalizeBodyProcessing();
                                }
                            }
                            else
                            {
                                // If more bytes are pending than needed, exactly the remaining
                                // count is copied: with 40 buffered and 25 needed, 25 are taken
                                // and 15 stay pending.
                                var remainingBodyBytes = new byte[this.m_remainingBytesToRead];
                                Array.Copy(bodyBytes, 0, remainingBodyBytes, 0, this.m_remainingBytesToRead);
                                this.m_bodyBuffer.AddBytes(remainingBodyBytes);
                                this.m_byteBuffer.RemoveAnteriorBytes(this.m_remainingBytesToRead);
                                this.m_remainingBytesToRead = 0;
                                if (!this.m_hasChunk && this.m_remainingBytesToRead == 0)
                                {
                                    this.FinalizeBodyProcessing();
                                }
                            }
                        }
                        else if (this.m_remainingBytesToRead < 0)
                        {
                            // A negative count means the body runs to the end of input, so
                            // everything buffered is taken and completion waits for
                            // EndProcessingBytes.
                            var bodyBytes = this.m_byteBuffer.GetBytes();
                            this.m_bodyBuffer.AddBytes(bodyBytes);
                            this.m_byteBuffer.Clear();
                        }
                        else
                        {
                            // When nothing more is expected, a chunked message goes back to look
                            // for the CRLF after the chunk data, and a plain message is complete.
                            if (this.m_hasChunk)
                            {
                                this.m_state = HTTPReader.State.PROCESSING_CRLF;
                            }
                            else
                            {
                                this.FinalizeBodyProcessing();
                            }
                        }
                        // Only chunked bodies keep looping here, because more chunks may follow in
                        // the same buffer; a plain body leaves any surplus untouched.
                        if (this.m_hasChunk && this.m_byteBuffer.HasBytes())
                        {
                            loop = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Runs at the blank line after the header fields and sets the body length mode. It is
        /// chunked when Transfer-Encoding contains the chunked token; otherwise Content-Length
        /// applies, where text that does not parse counts as 0 and a negative value throws
        /// IOException. Without either header the length becomes 0 unless it is already negative,
        /// as ProcessBytesInternal sets it, in which case the body still runs to the end.
        /// </summary>
        private void ProcessCRLF()
        {
            this.m_hasChunk = false;
            if (this.m_properties.ContainsKey(HTTPAttribute.TRANSFER_ENCODING.GetAttribute()))
            {
                this.m_properties.TryGetValue(HTTPAttribute.TRANSFER_ENCODING.GetAttribute(), out var transferCoding);
                if (transferCoding.Contains(HTTPTransferEncoding.CHUNKED.GetTypeString()))
                {
                    this.m_hasChunk = true;
                }
            }
            if (this.m_hasChunk == false && this.m_properties.ContainsKey(HTTPAttribute.CONTENT_LENGTH.GetAttribute()))
            {
                this.m_properties.TryGetValue(HTTPAttribute.CONTENT_LENGTH.GetAttribute(), out var contentLengthString);
                if (!Int32.TryParse(contentLengthString, out this.m_remainingBytesToRead))
                {
                    this.m_remainingBytesToRead = 0;
                }
                if (this.m_remainingBytesToRead < 0)
                {
                    throw new System.IO.IOException(STR_CONTENT_LENGTH_CANT_BE_LESS_THAN_ZERO);
                }
            }
            else if (this.m_remainingBytesToRead >= 0)
            {
                this.m_remainingBytesToRead = 0;
            }
            // Remembers where the blank line was found, so the PROCESSING_CRLF step knows the
            // header block has ended.
            this.m_lastState = this.m_state;
            this.m_state = HTTPReader.State.PROCESSING_CRLF;
        }

        /// <summary>
        /// Decodes the collected body bytes using the header properties, marks the reader READY and
        /// passes the connection, the start line and the body's data to the receiver.
        /// </summary>
        private void FinalizeBodyProcessing()
        {
            var body = new HTTPBody();
            body.FromBytes(this.m_bodyBuffer.GetBytes(), this.m_properties);
            this.m_state = HTTPReader.State.READY;
            this.m_documentReceiver.OnHTTPDocumentReceived(this.m_tcpClient, this.m_header, body.getData());
        }

        /// <summary>
        /// PROCESSING_HEADER is 0 and so is the field default, which means a new reader expects a
        /// start line first.
        /// </summary>
        private enum State : int
        {
            PROCESSING_HEADER = 0,
            PROCESSING_ATTRIBUTES = 1,
            PROCESSING_CRLF = 2,
            PROCESSING_CHUNK_HEADER = 3,
            PROCESSING_BODY = 4,
            READY = 5
        }
    }

}
