/*
 * Serialises an outgoing HTTP message into one byte array: start line, header fields, then a body
 * built from one or more parts. The header fields come from the single part's own properties or,
 * for several parts, from a multipart or DIME Content-Type. Host, Connection, and either
 * Content-Length or single-chunk chunked framing are added before the fields are written.
 */
using ENetClient.Communication.Http.Element;
using System.Collections.Generic;

namespace ENetClient.Communication.Http
{
    public class HTTPWriter
    {
        private const string PORT_SEPARATOR = ":";

        /// <summary>
        /// Wraps a single part in a one-entry map keyed by its ID and passes it to the general
        /// overload.
        /// </summary>
        public static byte[] ToBytes(System.Net.Sockets.TcpClient tcpClient, HTTPHeader header, AttachmentType attachmentType, ConnectionType connectionType, HTTPPart part)
        {
            var map = new Dictionary<string, HTTPPart>();
            map[part.GetID()] = part;
            return HTTPWriter.ToBytes(tcpClient, header, attachmentType, connectionType, map);
        }

        public static byte[] ToBytes(System.Net.Sockets.TcpClient tcpClient, HTTPHeader header, AttachmentType attachmentType, ConnectionType connectionType, IDictionary<string, HTTPPart> data)
        {
            var documentType = new HTTPDocumentType();
            var body = new HTTPBody();
            IDictionary<string, string> properties;
            // A null map yields no properties and a body with no data set.
            if (data == null)
            {
                properties = new Dictionary<string, string>();
            }
            else
            {
                var length = data.Count;
                // Several parts need a multipart or DIME Content-Type that carries the boundary,
                // while a single part supplies its own header properties as the message's.
                if (length > 1)
                {
                    documentType.SetMultipart(true);
                    documentType.SetAttachmentType(attachmentType);
                    properties = new Dictionary<string, string>();
                    properties[HTTPAttribute.CONTENT_TYPE.GetAttribute()] = documentType.GetTypeString();
                }
                else if (length == 0)
                {
                    properties = new Dictionary<string, string>();
                }
                else
                {
                    var dataEnumerator = data.Values.GetEnumerator();
                    dataEnumerator.MoveNext();
                    properties = dataEnumerator.Current.GetProperties();
                    if (properties == null)
                    {
                        properties = new Dictionary<string, string>();
                    }
                }
                body.SetData(data);
            }
            // Requests (anything not a response) at HTTP/1.1 get a Host field when none is given,
            // filled with the peer's address and port as address:port.
            if (header.GetHeaderType() != HTTPHeaderType.RESPONSE && header.GetVersion() == HTTPHeaderVersion.HTTP1_1 && !properties.ContainsKey(HTTPAttribute.HOST.GetAttribute()))
            {
                var remoteEndPoint = (System.Net.IPEndPoint)tcpClient.Client.RemoteEndPoint;
                properties[HTTPAttribute.HOST.GetAttribute()] = remoteEndPoint.Address.ToString() + PORT_SEPARATOR + remoteEndPoint.Port;
            }
            if (connectionType != null)
            {
                properties[HTTPAttribute.CONNECTION.GetAttribute()] = connectionType.GetTypeString();
            }
            // Chunked framing is used only when the caller set a Transfer-Encoding that contains
            // the chunked token.
            var transferEncodingChunked = false;
            if (properties.ContainsKey(HTTPAttribute.TRANSFER_ENCODING.GetAttribute()) && properties[HTTPAttribute.TRANSFER_ENCODING.GetAttribute()].Contains(HTTPTransferEncoding.CHUNKED.GetTypeString()))
            {
                transferEncodingChunked = true;
            }
            var buffer = new ByteBuffer();
            buffer.AddBytes(header.ToBytes());
            var bodyBytes = body.ToBytes(documentType);
            // Null body bytes mean no body: plain messages get Content-Length 0, and chunked ones
            // get only the zero-size terminating chunk.
            if (bodyBytes == null)
            {
                if (!transferEncodingChunked)
                {
                    properties[HTTPAttribute.CONTENT_LENGTH.GetAttribute()] = "0";
                }
                buffer.AddBytes(HTTPAttributeManager.ToBytes(properties));
                if (transferEncodingChunked)
                {
                    buffer.AddBytes(new byte[] { (byte)'0', (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' });
                }
            }
            else
            {
                if (!transferEncodingChunked)
                {
                    // Content-Length is the exact body byte count and has to be set before the
                    // fields are serialised on the next line.
                    properties[HTTPAttribute.CONTENT_LENGTH.GetAttribute()] = "" + bodyBytes.Length;
                }
                buffer.AddBytes(HTTPAttributeManager.ToBytes(properties));
                if (transferEncodingChunked)
                {
                    // The whole body goes out as one chunk: size in hex, CRLF, the data, then CRLF
                    // and the zero-size chunk with its blank line. A 26-byte body starts with 1A
                    // followed by CRLF.
                    buffer.AddBytes(System.Text.Encoding.UTF8.GetBytes(System.String.Format("{0:X}\r\n", bodyBytes.Length)));
                }
                buffer.AddBytes(bodyBytes);
                if (transferEncodingChunked)
                {
                    buffer.AddBytes(new byte[] { (byte)'\r', (byte)'\n', (byte)'0', (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' });
                }
            }
            return buffer.GetBytes();
        }
    }
}
