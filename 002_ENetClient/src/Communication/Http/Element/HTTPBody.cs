using System.Collections.Generic;
using System.Net.Sockets;
using ENetClient.Communication.Http.Attachment;

namespace ENetClient.Communication.Http.Element
{
    /// <summary>
    /// This class represents a standard multipart HTTP-Body.
    /// It's possible to transmit multiple objects in the same HTTP-Document.
    /// </summary>
    public class HTTPBody : IHTTPDocumentReceiver
    {
        private IDictionary<string, HTTPPart> m_data = new Dictionary<string, HTTPPart>();
        
        /// <summary>
        /// Get the underlying data.
        /// </summary>
        public IDictionary<string, HTTPPart> getData()
        {
            return m_data;
        }

        /// <summary>
        /// Set the underlying data.
        /// </summary>
        public void SetData(IDictionary<string, HTTPPart> data)
        {
            m_data = data;
        }

        /// <summary>
        /// Converts the given bytes into one or multiple documents.
        /// It depends on the used HTTP type.
        /// </summary>
        /// <param name="bytes">The HTTP-Document is the same syntax as the header.</param>
        /// <param name="properties">The given properties.</param>
        public void FromBytes(byte[] bytes, IDictionary<string, string> properties)
        {
            // With no Content-Type the type stays at its default, which decides whether the body
            // is treated as a single part below.
            HTTPDocumentType httpType = new HTTPDocumentType();
            if (properties.ContainsKey(HTTPAttribute.CONTENT_TYPE.GetAttribute()))
            {
                httpType.ParseType(properties[HTTPAttribute.CONTENT_TYPE.GetAttribute()]);
            }

            if (httpType.IsMultipart())
            {
                // Multipart parsers report each part back through OnHTTPDocumentReceived on this
                // instance, which is how they end up in m_data.
                if(httpType.GetAttachmentType() == AttachmentType.DIME)
                {
                    Dime dime = new Dime();
                    dime.FromBytes(bytes, httpType, this);
                }
                else
                {
                    Mime mime = new Mime();
                    mime.FromBytes(bytes, httpType, this);
                }
            }
            else
            {
                // A single part without Content-ID is stored under the empty key, and a second
                // such part replaces it.
                string id = "";
                if (properties.ContainsKey(HTTPAttribute.CONTENT_ID.GetAttribute()))
                {
                    id = properties[HTTPAttribute.CONTENT_ID.GetAttribute()] ?? "";
                }
                
                HTTPPart part = new HTTPPart();
                part.SetProperties(properties);
                part.SetContent(bytes);
                // Locked because the DIME/MIME callbacks and ToBytes may touch the dictionary from
                // other threads; SetData swaps the object, so a lock on the old dictionary does
                // not cover the new one.
                lock (m_data)
                {
                    m_data[id] = part;
                }
            }
        }
        
        /// <summary>
        /// Converts the internal documents to bytes, i.e. serialize them.
        /// </summary>
        /// <param name="type">The http type specifies how to serialize the body</param>
        public byte[] ToBytes(HTTPDocumentType type)
        {
            lock (m_data)
            {
                int cnt = m_data.Count;
                // Only more than one part is wrapped as DIME or MIME; a single part is written as
                // its raw content with no envelope, even if the type is multipart.
                if (cnt > 1)
                {
                    if (type.GetAttachmentType() == AttachmentType.DIME)
                    {
                        Dime dime = new Dime();
                        return dime.ToBytes(m_data, type);
                    }

                    Mime mime = new Mime();
                    return mime.ToBytes(m_data, type);
                }

                if (cnt == 0)
                {
                    return new byte[0];
                }

                // With exactly one entry, the first value from the enumerator is that entry, so
                // MoveNext needs no result check.
                IEnumerator<HTTPPart> partsEnum = m_data.Values.GetEnumerator();
                partsEnum.MoveNext();
                return partsEnum.Current.GetContent();
            }
        }

        /// <summary>
        /// Callback if a HTTP-Document was received.
        /// </summary>
        /// <param name="tcpClient">The underlying TCP-Client.</param>
        /// <param name="header">The parsed header.</param>
        /// <param name="data">The received and parsed body.</param>
        public void OnHTTPDocumentReceived(TcpClient tcpClient, HTTPHeader header, IDictionary<string, HTTPPart> data)
        {
            foreach (KeyValuePair<string, HTTPPart> part in data)
            {
                string id = part.Key;
                HTTPPart payload = part.Value;
                lock (m_data)
                {
                    // Parts with an id already present overwrite the earlier part rather than
                    // adding a second one.
                    m_data[id] = payload;
                }
            }
        }
    }
}
