/*
 * Converts between a DIME byte stream and a map of parts keyed by content ID. FromBytes reads
 * records one at a time from a ByteBuffer and joins chunked records into one payload. It builds an
 * HTTPPart for each finished record and passes the whole map to the receiver in a single call,
 * with a null client and header. ToBytes writes one unchunked record per map entry in enumeration
 * order and flags the first and last. Every record is a 12-byte header followed by ID, media type
 * and data, each padded with zero bytes to a multiple of four.
 */
using ENetClient.Communication.Http.Element;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ENetClient.Communication.Http.Attachment {
    public class Dime : IAttachment {

        public const string SEQUENCE = "application/dime";

        private const string STR_NOT_ENOUGH_BYTES = "Not enough bytes: ";
        private const int PARSER_VERSION = 1;
        private const long UNDEFINED_SOCKET_ID = -1L;

        public void FromBytes(byte[] bytes, HTTPDocumentType mainType, IHTTPDocumentReceiver receiver) {
            IDictionary<string, HTTPPart> data = new Dictionary<string, HTTPPart>();

            ByteBuffer payload = new ByteBuffer();
            ByteBuffer header = new ByteBuffer();
            header.SetBytes(bytes);

            bool isFirst = false;
            bool endFound = false;
            // Stays true while a chunked series is open; the ID and type of that series come only
            // from its first record.
            bool isChunk = false;

            // mediaType and cID carry over between passes, so the record that ends a chunk series
            // reuses the ID and type of its first record.
            string mediaType = null;
            string cID = null;

            byte[] headerBytes;

            while (true) {
                headerBytes = header.GetBytes();
                // Fewer than 12 bytes cannot hold a header, so such a tail is left unread and
                // parsing ends.
                if (headerBytes.Length < 12) {
                    break;
                }

                // Byte 0 carries the flags in its low three bits: 0x04 begin, 0x02 end, 0x01
                // chunk. The version bits above them are not checked.
                int version = headerBytes[0];

                int msgBegin = (version >> 2) & 0x01;
                if (msgBegin == 1) {
                    if (!isFirst) {
                        isFirst = true;
                    }
                }

                int msgEnd = (version >> 1) & 0x01;
                if (msgEnd == 1) {
                    if (!endFound) {
                        endFound = true;
                    }
                }

                bool chunkFlag = (version & 0x01) == 1;

                // Lengths are big-endian: two bytes each for ID and type, four for data.
                int idLength = ((headerBytes[4] << 8) & 0xffff) | (headerBytes[5] & 0xff);
                int typeLength = ((headerBytes[6] << 8) & 0xffff) | (headerBytes[7] & 0xff);
                int dataLength = ((headerBytes[8] << 24) & unchecked((int)0xff000000)) | ((headerBytes[9] << 16) & 0xff0000) | ((headerBytes[10] << 8) & 0xff00) | (headerBytes[11] & 0xff);
                // Padding up to the next multiple of four: length 5 gives 3, length 8 gives 0.
                int idOffset = (4 - (idLength % 4)) % 4;
                int typeOffset = (4 - (typeLength % 4)) % 4;
                int dataOffset = (4 - (dataLength % 4)) % 4;

                // A set top bit in byte 8 makes dataLength negative, which is rejected here.
                if (dataLength < 0) {
                    throw new IOException("Invalid data length: " + dataLength);
                }

                // Summed as long so large lengths cannot wrap. Example: ID 5, type 10 and data 7
                // give paddings 3, 2 and 1, and a record of 12+5+3+10+2+7+1 = 40 bytes.
                long totalLength = 12L + idLength + idOffset + typeLength + typeOffset + dataLength + dataOffset;
                if (headerBytes.Length < totalLength) {
                    throw new IOException(STR_NOT_ENOUGH_BYTES + headerBytes.Length + ", has end tag: " + endFound);
                }
                // offset marks the end of the record; the cast cannot overflow because totalLength
                // was just shown to be no larger than the array length.
                int offset = (int)totalLength;

                // Later records of a chunked series have their ID and type skipped.
                if (!isChunk) {
                    byte[] headerTemp = new byte[idLength];
                    Array.Copy(headerBytes, 12, headerTemp, 0, idLength);
                    cID = Encoding.UTF8.GetString(headerTemp);

                    headerTemp = new byte[typeLength];
                    Array.Copy(headerBytes, 12 + idLength + idOffset, headerTemp, 0, typeLength);
                    mediaType = Encoding.UTF8.GetString(headerTemp);
                }

                byte[] payloadBytes = new byte[dataLength];
                // Data sits just before the trailing padding; in the 40-byte example it starts at
                // 40-7-1 = 32.
                Array.Copy(headerBytes, offset - dataLength - dataOffset, payloadBytes, 0, dataLength);

                // Drops the consumed record so the next pass reads the next header from index 0.
                header.RemoveAnteriorBytes(offset);

                // A chunk flag holds the payload back in the buffer. The first record without the
                // flag closes the series: it appends its own data and clears the buffer for the
                // next part.
                if (chunkFlag) {
                    payload.AddBytes(payloadBytes);
                    isChunk = true;
                } else {
                    if (isChunk) {
                        payload.AddBytes(payloadBytes);
                        payloadBytes = payload.GetBytes();
                        payload.Clear();
                        isChunk = false;
                    }

                    HTTPPart part = new HTTPPart();
                    part.SetContent(payloadBytes);
                    part.SetID(cID);
                    IDictionary<string, string> properties = new Dictionary<string, string>();
                    properties[HTTPAttribute.CONTENT_ID.GetAttribute()] = cID;
                    properties[HTTPAttribute.CONTENT_TYPE.GetAttribute()] = mediaType;
                    part.SetProperties(properties);
                    // A repeated content ID replaces the earlier part.
                    data[cID] = part;
                }
            }

            // Called once even when no record was found, in which case the map is empty.
            receiver.OnHTTPDocumentReceived(null, null, data);
        }

        /// <summary>
        /// Each part's properties must hold a content-type entry, and its ID comes from the map
        /// key. With an empty map no record is written.
        /// </summary>
        public byte[] ToBytes(IDictionary<string, HTTPPart> data, HTTPDocumentType mainType) {

            ByteBuffer dime = new ByteBuffer();
            int totalCount = 0;
            int totalAttachments = data.Count;

            // Puts version 1 above the flag bits: 1 << 3 = 0x08.
            int parserVer = PARSER_VERSION;
            parserVer <<= 3;
            parserVer |= 0x00;

            int firstFlagValue = 0;
            int lastFlagValue = 0;

            foreach (KeyValuePair<string, HTTPPart> dataPair in data) {

                // 첫번째 부분
                firstFlagValue = totalCount == 0 ? 0x04 : 0x00;
                // Counting before the last-part check lets a single entry be both first and last:
                // 0x08|0x04|0x02 = 0x0E.
                totalCount++;

                // 마지막 부분
                lastFlagValue = totalCount == totalAttachments ? 0x02 : 0x00;

                // version
                byte version = (byte)(parserVer | firstFlagValue | lastFlagValue);

                // The ID length is written in two bytes, so only its low 16 bits survive; the type
                // length is written the same way and the data length in four bytes.
                byte[] contentID = Encoding.UTF8.GetBytes(dataPair.Key);
                int contentIDlength = contentID.Length;

                HTTPPart part = dataPair.Value;
                byte[] mediaType = Encoding.UTF8.GetBytes(part.GetProperties()[HTTPAttribute.CONTENT_TYPE.GetAttribute()]);
                int mediaTypelength = mediaType.Length;

                byte[] content = part.GetContent();
                int contentlength = content.Length;


                // 1행
                dime.AddBytes(new byte[] { version,
                                           0x00,
                                           0x00,
                                           0x00,
                                           (byte)(contentIDlength >> 8),
                                           (byte)contentIDlength,
                                           (byte)(mediaTypelength >> 8),
                                           (byte)mediaTypelength,
                                           (byte)(contentlength >> 24),
                                           (byte)(contentlength >> 16),
                                           (byte)(contentlength >> 8),
                                           (byte)contentlength
                                         });

                // 2행
                dime.AddBytes(contentID);
                // Zero padding keeps the next field on a four-byte boundary, matching what
                // FromBytes skips.
                dime.AddBytes(new byte[(4 - (contentIDlength % 4)) % 4]);

                // 3행
                dime.AddBytes(mediaType);
                dime.AddBytes(new byte[(4 - (mediaTypelength % 4)) % 4]);

                // 4행
                dime.AddBytes(content);
                dime.AddBytes(new byte[(4 - (contentlength % 4)) % 4]);
            }

            return dime.GetBytes();
        }

    }

}
