/*
 * Defines a fixed set of HTTP and SSDP header names as shared static instances, each wrapping the
 * exact header string. Callers read that text through GetAttribute, as HTTPBody does when it looks
 * up Content-Type and Content-ID in a parsed property dictionary.
 */
namespace ENetClient.Communication.Http.Element
{
    /// <summary>
    /// This is a collection of standard HTTP-Headers commonly used in HTTP-Communication.
    /// See <a href="https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers">https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers</a>
    /// </summary>
    public class HTTPAttribute
    {
        /// <summary>
        /// Header name exactly as written here, including its capitalization; set once by the
        /// constructor and never changed by this class.
        /// </summary>
        private string m_attribute;

        /// <summary>
        /// Private, so the static fields below are the only instances that can exist.
        /// </summary>
        private HTTPAttribute(string attribute)
        {
            m_attribute = attribute;
        }

        /// <summary>
        /// Get the real attribute string.
        /// </summary>
        public string GetAttribute()
        {
            // Returns the stored text unchanged, so any lookup that uses it must match this
            // spelling and case.
            return m_attribute;
        }

        //REQUEST HEADERS 
        public static HTTPAttribute HOST = new HTTPAttribute("Host");
        public static HTTPAttribute REFERER = new HTTPAttribute("Referer");
        public static HTTPAttribute USER_AGENT = new HTTPAttribute("User-Agent");

        //RESPONSE HEADERS 
        public static HTTPAttribute LOCATION = new HTTPAttribute("Location");

        //GENERIC HEADERS
        public static HTTPAttribute SERVER = new HTTPAttribute("Server");
        public static HTTPAttribute CACHE_CONTROL = new HTTPAttribute("Cache-Control");

        public static HTTPAttribute COOKIE = new HTTPAttribute("Cookie");
        public static HTTPAttribute SET_COOKIE = new HTTPAttribute("Set-Cookie");
        public static HTTPAttribute ACCEPT_ENCODING = new HTTPAttribute("Accept-Encoding");
        public static HTTPAttribute ACCEPT_LANGUAGE = new HTTPAttribute("Accept-Language");

        //SSDP-HEADERS (UPNP) (not in the official specification)
        public static HTTPAttribute MAN = new HTTPAttribute("MAN");
        /// <summary>
        /// SSDP names are kept upper-case as written here; GetAttribute returns them unchanged.
        /// </summary>
        public static HTTPAttribute MX = new HTTPAttribute("MX");
        public static HTTPAttribute ST = new HTTPAttribute("ST");
        public static HTTPAttribute EXT = new HTTPAttribute("EXT");
        public static HTTPAttribute USN = new HTTPAttribute("USN");

        //ENTITY HEADERS
        public static HTTPAttribute CONTENT_TYPE = new HTTPAttribute("Content-Type");
        /// <summary>
        /// HTTPBody.FromBytes reads Content-Type to choose multipart decoding, and Content-ID to
        /// pick the key for a single stored part, which falls back to an empty string.
        /// </summary>
        public static HTTPAttribute CONTENT_LENGTH = new HTTPAttribute("Content-Length");
        public static HTTPAttribute CONTENT_ENCODING = new HTTPAttribute("Content-Encoding");
        public static HTTPAttribute TRANSFER_ENCODING = new HTTPAttribute("Transfer-Encoding");
        public static HTTPAttribute CONTENT_ID = new HTTPAttribute("Content-ID");

        public static HTTPAttribute CONNECTION = new HTTPAttribute("Connection");
        public static HTTPAttribute IF_MODIFIED_SINCE = new HTTPAttribute("If-Modified-Since");
    }
}
