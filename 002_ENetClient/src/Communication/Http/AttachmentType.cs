/*
 * Defines the two fixed attachment encodings, DIME and MIME, each with a lowercase tag; the
 * private constructor allows no others.
 */
namespace ENetClient.Communication.Http
{
    public class AttachmentType
    {
        public static AttachmentType DIME = new AttachmentType("dime");
        public static AttachmentType MIME = new AttachmentType("mime");
        private string m_type;

        private AttachmentType(string type)
        {
            m_type = type;
        }

        public string GetTypeString()
        {
            return m_type;
        }
    }
}
