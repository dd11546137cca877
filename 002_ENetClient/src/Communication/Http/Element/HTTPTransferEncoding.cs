/*
 * Lists five transfer-encoding tokens as fixed shared instances. Unlike the header types there is
 * no Parse; GetTypeString is the only way to read a token.
 */
namespace ENetClient.Communication.Http.Element {
    public class HTTPTransferEncoding {

        public static HTTPTransferEncoding CHUNKED = new HTTPTransferEncoding("chunked");
        public static HTTPTransferEncoding COMPRESS = new HTTPTransferEncoding("compress");
        public static HTTPTransferEncoding DEFLATE = new HTTPTransferEncoding("deflate");
        public static HTTPTransferEncoding GZIP = new HTTPTransferEncoding("gzip");
        public static HTTPTransferEncoding IDENTITY = new HTTPTransferEncoding("identity");

        private string m_type;

        /// <summary>
        /// Private, so only these five instances exist.
        /// </summary>
        private HTTPTransferEncoding(string type) {
            this.m_type = type;
        }

        public string GetTypeString() {
            return this.m_type;
        }

    }

}
