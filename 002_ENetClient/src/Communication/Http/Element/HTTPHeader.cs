/*
 * Holds and converts the first line of an HTTP or SSDP message: either a request line of type, URI
 * and version, or a status line of version, numeric code and optional text. FromBytes decodes
 * UTF-8, trims the text and decides by the first space-separated token. A recognized header type
 * means a request line; otherwise the token must parse as a version for a status line. ToBytes
 * writes the reverse, choosing the layout from m_type, and ends with a single CRLF. Callers can
 * use the setters before ToBytes or read the getters after FromBytes.
 */
using System;
using System.Text;

namespace ENetClient.Communication.Http.Element
{
    /// <summary>
    /// This class represents a HTTP-Header.
    /// It's used for the normal request and response headers, and the SSDP-UDP-Header.
    /// </summary>
    public class HTTPHeader
    {
        /// <summary>
        /// Prefix for every ArgumentException thrown by FromBytes; the whole trimmed header text
        /// follows it.
        /// </summary>
        private const string STR_CANT_PARSE_HEADER = "Can't parse header: ";
        private const string NEW_LINE = "\r\n";
        /// <summary>
        /// With these defaults, a new instance describes a version 1.1 response with status 200, so
        /// ToBytes works without any setter being called.
        /// </summary>
        private HTTPHeaderType m_type = HTTPHeaderType.RESPONSE;
        private HTTPHeaderVersion m_version = HTTPHeaderVersion.HTTP1_1;
        private HTTPHeaderStatus m_status = HTTPHeaderStatus.STATUS_200;

        /// <summary>
        /// Only filled from a request line. A null URI appends nothing in ToBytes, leaving two
        /// spaces in a row.
        /// </summary>
        private string m_uri;
        /// <summary>
        /// When non-null, this text overrides the status's default text in GetStatusText. FromBytes
        /// sets it from whatever follows the code.
        /// </summary>
        private string m_alternativeStatusText;

        /// <summary>
        /// Set a new HTTP-type.
        /// </summary>
        public void SetType(HTTPHeaderType type)
        {
            m_type = type;
        }

        /// <summary>
        /// Get the current HTTP-type.
        /// </summary>
        public HTTPHeaderType GetHeaderType()
        {
            return m_type;
        }

        /// <summary>
        /// Set a new HTTP-Version.
        /// </summary>
        public void SetVersion(HTTPHeaderVersion version)
        {
            m_version = version;
        }

        /// <summary>
        /// Get the current HTTP-Version.
        /// </summary>
        public HTTPHeaderVersion GetVersion()
        {
            return m_version;
        }

        /// <summary>
        /// Set a new URI. It's only used if the HTTP-Type is a request.
        /// </summary>
        public void SetURI(string uri)
        {
            m_uri = uri;
        }

        /// <summary>
        /// Get the current URI.
        /// </summary>
        public string GetURI()
        {
            return m_uri;
        }

        /// <summary>
        /// Set a new response status.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="alternativeStatusText">You can overwrite the status-text.</param>
        public void SetStatus(HTTPHeaderStatus status, string alternativeStatusText)
        {
            m_status = status;
            m_alternativeStatusText = alternativeStatusText;
        }

        /// <summary>
        /// Get the current status.
        /// </summary>
        public HTTPHeaderStatus GetStatus()
        {
            return m_status;
        }

        /// <summary>
        /// Get the status text, prefers the alternativ text over the default status text.
        /// </summary>
        /// <returns>the status text</returns>
        public string GetStatusText()
        {
            if (m_alternativeStatusText != null)
            {
                return m_alternativeStatusText;
            }
            return m_status.GetText();
        }

        /// <summary>
        /// Converts the given bytes into the internal structure.
        /// </summary>
        /// <param name="bytes">The HTTP-Document is always represented in the same syntax.</param>
        public void FromBytes(byte[] bytes)
        {
            // The whole decoded text is treated as one start line. If the first space is at index
            // 0 or missing, the method returns quietly and every field keeps its previous value.
            string header = Encoding.UTF8.GetString(bytes).Trim();
            int firstSpace = header.IndexOf(" ");
            if (firstSpace > 0)
            {
                string firstPart = header.Substring(0, firstSpace).Trim();
                HTTPHeaderType headerType = HTTPHeaderType.Parse(firstPart);
                if (headerType != null)
                {
                    m_type = headerType;

                    // Request line example "GET /index.html HTTP/1.1", with both tokens
                    // recognized: firstSpace is 3 and lastSpace is 15, so the version is the text
                    // after index 15. The URI is characters 3 to 14, trimmed to "/index.html".
                    // Only the outer spaces split the line, so any inner spaces stay in the URI.
                    int lastSpace = header.LastIndexOf(" ");
                    if (lastSpace > firstSpace && lastSpace + 1 < header.Length)
                    {
                        HTTPHeaderVersion httpVersion = HTTPHeaderVersion.Parse(header.Substring(lastSpace + 1));
                        if (httpVersion != null)
                        {
                            m_version = httpVersion;
                            m_uri = header.Substring(firstSpace, lastSpace - firstSpace).Trim();
                        }
                        else
                        {
                            throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                        }
                    }
                    else
                    {
                        throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                    }
                }
                else
                {
                    // The first token is not a request type, so it must be a version and the line
                    // is read as a status line; m_type is left as it was.
                    HTTPHeaderVersion httpVersion = HTTPHeaderVersion.Parse(firstPart);
                    if (httpVersion != null)
                    {
                        m_version = httpVersion;
                        // No second space means a bare code such as "HTTP/1.1 200";
                        // m_alternativeStatusText is then left untouched.
                        int secondSpace = header.IndexOf(" ", firstSpace+1);
                        if (secondSpace == -1)
                        {
                            string code = header.Substring(firstSpace).Trim();

                            try
                            {
                                // Int32.Parse raises FormatException for a non-numeric code, which
                                // is rewrapped below as ArgumentException. A number outside the
                                // Int32 range raises OverflowException, which is not caught here.
                                HTTPHeaderStatus status = HTTPHeaderStatus.Parse(Int32.Parse(code));
                                if (status == null)
                                {
                                    throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                                }
                                m_status = status;
                            }
                            catch(FormatException e)
                            {
                                throw new ArgumentException(STR_CANT_PARSE_HEADER + header, e);
                            }
                        }
                        else if (secondSpace > firstSpace + 1 && secondSpace + 1 < header.Length)
                        {
                            // Status line example "HTTP/1.1 404 Not Found": firstSpace is 8 and
                            // secondSpace is 12, so the code is " 404", trimmed and parsed to 404.
                            // Two spaces in a row after the version fail the secondSpace >
                            // firstSpace + 1 check and throw.
                            string code = header.Substring(firstSpace, secondSpace - firstSpace).Trim();

                            try
                            {
                                HTTPHeaderStatus status = HTTPHeaderStatus.Parse(Int32.Parse(code));
                                if (status == null)
                                {
                                    throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                                }
                                m_status = status;

                                // Stored even when it matches the standard text, so GetStatusText
                                // returns the received wording, for example "Not Found".
                                m_alternativeStatusText = header.Substring(secondSpace).Trim();
                            }
                            catch (FormatException e)
                            {
                                throw new ArgumentException(STR_CANT_PARSE_HEADER + header, e);
                            }
                        }
                        else
                        {
                            throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                        }
                    }
                    else
                    {
                        throw new ArgumentException(STR_CANT_PARSE_HEADER + header);
                    }
                }
            }
        }

        /// <summary>
        /// Provides a in HTTP-default syntax represented header.
        /// </summary>
        public byte[] ToBytes()
        {
            StringBuilder result = new StringBuilder();

            // Any type other than RESPONSE writes the request layout: type, URI, version. Only
            // RESPONSE writes version, numeric code and status text.
            if (m_type != HTTPHeaderType.RESPONSE)
            {
                result.Append(m_type.GetTypeString());
                result.Append(" ");
                result.Append(m_uri);
                result.Append(" ");
                result.Append(m_version.GetVersion());
            }
            else
            {
                result.Append(m_version.GetVersion());
                result.Append(" ");
                result.Append(m_status.GetCode());
                result.Append(" ");
                result.Append(GetStatusText());
            }

            result.Append(NEW_LINE);

            return Encoding.UTF8.GetBytes(result.ToString());
        }
    }
}
