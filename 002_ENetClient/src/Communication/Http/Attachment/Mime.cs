/*
 * Splits and builds multipart bodies delimited by the boundary string taken from the main document
 * type. FromBytes finds each delimiter with GetIndexBehind, cuts out the bytes between delimiters
 * and feeds each piece to a new HTTPReader that shares the given receiver. ToBytes writes each
 * part's headers and content between the same delimiters. The class has the same two methods as
 * IAttachment but does not declare that interface.
 */
using ENetClient.Communication.Http.Element;
using System;
using System.Collections.Generic;
using System.Text;

namespace ENetClient.Communication.Http.Attachment {
    public class Mime {

        public const string SEQUENCE = "multipart/";

        private const byte BOUNDARY_CHARACTER = (byte)'-';
        private const byte CR_BYTE = 0x0d;
        private const byte LF_BYTE = 0x0a;
        private const long UNDEFINED_SOCKET_ID = -1L;

        public void FromBytes(byte[] bytes, HTTPDocumentType mainType, IHTTPDocumentReceiver receiver) {
            // Both methods build three delimiters; for boundary "ab" they are "--ab\r\n",
            // "\r\n--ab\r\n" and "\r\n--ab--".
            byte[] boundary = Encoding.UTF8.GetBytes(mainType.GetBoundaryString());

            byte[] boundaryStart = new byte[boundary.Length + 4];
            boundaryStart[0] = BOUNDARY_CHARACTER;
            boundaryStart[1] = BOUNDARY_CHARACTER;
            Array.Copy(boundary, 0, boundaryStart, 2, boundary.Length);
            boundaryStart[boundary.Length + 2] = CR_BYTE;
            boundaryStart[boundary.Length + 3] = LF_BYTE;

            byte[] boundaryEnd = new byte[boundaryStart.Length + 2];
            Array.Copy(boundaryStart, 0, boundaryEnd, 2, boundaryStart.Length);
            boundaryEnd[0] = CR_BYTE;
            boundaryEnd[1] = LF_BYTE;

            byte[] lastBoundaryEnd = new byte[boundaryEnd.Length];
            Array.Copy(boundaryEnd, 0, lastBoundaryEnd, 0, lastBoundaryEnd.Length);
            // Indices boundary.Length+4 and +5 are the trailing CR LF of boundaryEnd, replaced
            // with "--" to make the closing delimiter.
            lastBoundaryEnd[boundary.Length + 4] = BOUNDARY_CHARACTER;
            lastBoundaryEnd[boundary.Length + 5] = BOUNDARY_CHARACTER;

            ByteBuffer buffer = new ByteBuffer();
            buffer.SetBytes(bytes);

            int start = this.GetIndexBehind(buffer.GetBytes(), boundaryStart);
            while (start > -1) {
                // Removing start+1 bytes drops everything up to and including the last byte of the
                // matched delimiter, so the buffer begins with the part.
                buffer.RemoveAnteriorBytes(start + 1);

                start = this.GetIndexBehind(buffer.GetBytes(), boundaryEnd);
                if (start > -1) {
                    // start is the last byte of the delimiter, so this length equals the
                    // delimiter's first index: the body without the CR LF before the next
                    // boundary.
                    int length = start - boundaryEnd.Length + 1;
                    byte[] bodyBytes = new byte[length];
                    Array.Copy(buffer.GetBytes(), 0, bodyBytes, 0, length);
                    HTTPReader reader = new HTTPReader(null, receiver);
                    // The buffer still holds the body plus the delimiter; the next pass removes
                    // both together and treats the middle delimiter as the start of the next part.
                    reader.ProcessBytesInternal(bodyBytes);
                } else {
                    // No middle delimiter is left, so the part can end only at the closing one,
                    // after which parsing stops.
                    start = this.GetIndexBehind(buffer.GetBytes(), lastBoundaryEnd);
                    if (start > -1) {
                        int length = start - lastBoundaryEnd.Length + 1;
                        byte[] bodyBytes = new byte[length];
                        Array.Copy(buffer.GetBytes(), 0, bodyBytes, 0, length);
                        HTTPReader reader = new HTTPReader(null, receiver);
                        reader.ProcessBytesInternal(bodyBytes);
                        break;
                    } else {
                        // With no delimiter left, the rest of the buffer is taken as the last
                        // part, and start stays -1, which ends the loop.
                        HTTPReader reader = new HTTPReader(null, receiver);
                        reader.ProcessBytesInternal(buffer.GetBytes());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the last byte of the first match of str in source, or -1 when
        /// either array is empty, source is shorter, or there is no match.
        /// </summary>
        private int GetIndexBehind(byte[] source, byte[] str) {
            if ((source.Length == 0) || (str.Length == 0)) {
                return -1;
            }

            if (source.Length < str.Length) {
                return -1;
            }

            int pos = 0;
            for (int i = 0; i < source.Length; i++) {
                if (source[i] == str[pos]) {
                    pos++;
                    if (pos == str.Length) {
                        return i;
                    }
                } else {
                    if (pos > 0) {
                        // After a partial match breaks, the same byte is checked again as a
                        // possible first byte of str.
                        i = i - 1;
                        pos = 0;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes the opening delimiter, a middle delimiter before every part except the first, and
        /// the closing delimiter after the last. An empty map yields only the opening delimiter.
        /// </summary>
        public byte[] ToBytes(IDictionary<string, HTTPPart> data, HTTPDocumentType mainType) {
            ByteBuffer buffer = new ByteBuffer();

            byte[] boundary = Encoding.UTF8.GetBytes(mainType.GetBoundaryString());

            byte[] boundaryStart = new byte[boundary.Length + 4];
            boundaryStart[0] = BOUNDARY_CHARACTER;
            boundaryStart[1] = BOUNDARY_CHARACTER;
            Array.Copy(boundary, 0, boundaryStart, 2, boundary.Length);
            boundaryStart[boundary.Length + 2] = CR_BYTE;
            boundaryStart[boundary.Length + 3] = LF_BYTE;

            byte[] boundaryEnd = new byte[boundaryStart.Length + 2];
            boundaryEnd[0] = CR_BYTE;
            boundaryEnd[1] = LF_BYTE;
            Array.Copy(boundaryStart, 0, boundaryEnd, 2, boundaryStart.Length);

            byte[] lastBoundaryEnd = new byte[boundaryEnd.Length];
            Array.Copy(boundaryEnd, 0, lastBoundaryEnd, 0, lastBoundaryEnd.Length);
            lastBoundaryEnd[boundary.Length + 4] = BOUNDARY_CHARACTER;
            lastBoundaryEnd[boundary.Length + 5] = BOUNDARY_CHARACTER;

            int totalCount = 0;
            int totalAttachments = data.Count;

            buffer.AddBytes(boundaryStart);

            foreach (KeyValuePair<string, HTTPPart> dataPair in data) {
                if (totalCount > 0) {
                    buffer.AddBytes(boundaryEnd);
                }

                HTTPPart part = dataPair.Value;

                IDictionary<string, string> properties = part.GetProperties();
                // Writes the map key into the part's own property map, so the caller's part is
                // changed.
                properties[HTTPAttribute.CONTENT_ID.GetAttribute()] = dataPair.Key;
                buffer.AddBytes(HTTPAttributeManager.ToBytes(properties));
                buffer.AddBytes(part.GetContent());

                totalCount++;
                if (totalCount == totalAttachments) {
                    buffer.AddBytes(lastBoundaryEnd);
                }
            }

            return buffer.GetBytes();
        }

    }

}
