/*
 * Records whether an HTTP body carries attachments, in which format (MIME multipart or DIME), and
 * the MIME boundary string. ParseType reads these from a received Content-Type value, and
 * GetTypeString builds the Content-Type to send. The fixed default boundary is used until
 * ParseType finds a boundary parameter.
 */
using ENetClient.Communication.Http.Attachment;
using System;

namespace ENetClient.Communication.Http
{
    public class HTTPDocumentType
    {
        private const string BOUNDARY_STRING = "JCONTROL_MIMEPART";
        private const string BOUNDARY_SEQUENCE = "boundary=";
        private string m_boundaryString = HTTPDocumentType.BOUNDARY_STRING;
        private bool m_isMultipart;
        private AttachmentType m_attachmentType;

        public bool IsMultipart()
        {
            return this.m_isMultipart;
        }

        public void SetMultipart(bool multipart)
        {
            this.m_isMultipart = multipart;
        }

        public AttachmentType GetAttachmentType()
        {
            return this.m_attachmentType;
        }

        public void SetAttachmentType(AttachmentType attachmentType)
        {
            this.m_attachmentType = attachmentType;
        }

        public string GetBoundaryString()
        {
            return this.m_boundaryString;
        }

        public void ParseType(string typeString)
        {
            // Matching uses a lowercased copy, but the boundary is cut from the original string so
            // its case is kept.
            var loweredTypeString = typeString.ToLower();
            this.m_isMultipart = loweredTypeString.IndexOf("multipart/") > -1;
            if (this.m_isMultipart)
            {
                this.m_attachmentType = AttachmentType.MIME;
                // A multipart type without a boundary parameter is treated as not multipart.
                var index = loweredTypeString.IndexOf(HTTPDocumentType.BOUNDARY_SEQUENCE);
                if (index > -1)
                {
                    index += HTTPDocumentType.BOUNDARY_SEQUENCE.Length;
                    // Takes everything after "boundary=". A quoted value ends at the next quote,
                    // and an unquoted one at the next semicolon or the end of the string:
                    // boundary="abc"; type=text/xml gives abc, and boundary=abc; start=x also
                    // gives abc.
                    this.m_boundaryString = typeString.Substring(index);
                    var hasQuotes = false;
                    if (this.m_boundaryString.StartsWith("\""))
                    {
                        this.m_boundaryString = this.m_boundaryString.Substring(1);
                        hasQuotes = true;
                    }
                    if (hasQuotes)
                    {
                        index = this.m_boundaryString.IndexOf("\"");
                        if (index > -1)
                        {
                            this.m_boundaryString = this.m_boundaryString.Substring(0, index);
                        }
                    }
                    else
                    {
                        index = this.m_boundaryString.IndexOf(";");
                        if (index > -1)
                        {
                            this.m_boundaryString = this.m_boundaryString.Substring(0, index);
                        }
                    }
                }
                else
                {
                    this.m_isMultipart = false;
                }
            }
            else
            {
                // Among non-multipart types, only application/dime counts as carrying attachments,
                // and it selects DIME.
                this.m_isMultipart = loweredTypeString.IndexOf("application/dime") > -1;
                if (this.m_isMultipart)
                {
                    this.m_attachmentType = AttachmentType.DIME;
                }
            }
        }

        public string GetTypeString()
        {
            // Anything other than DIME is written as the RELATED multipart type with the current
            // boundary in quotes.
            if (this.m_attachmentType == AttachmentType.DIME)
            {
                return "application/dime";
            }
            return "multipart/" + MultipartType.RELATED.GetTypeString() + "; type=text/xml; boundary=\"" + this.m_boundaryString + "\"";
        }
    }

}
