/*
 * Defines six request-line tokens as shared instances, including M-SEARCH, NOTIFY and RESPONSE,
 * with Parse mapping a string back to its instance.
 */
using System;

namespace ENetClient.Communication.Http.Element {
    public class HTTPHeaderType {

        public static HTTPHeaderType GET = new HTTPHeaderType("GET");
        public static HTTPHeaderType PUT = new HTTPHeaderType("PUT");
        public static HTTPHeaderType POST = new HTTPHeaderType("POST");

        public static HTTPHeaderType M_SEARCH = new HTTPHeaderType("M-SEARCH");
        public static HTTPHeaderType NOTIFY = new HTTPHeaderType("NOTIFY");
        public static HTTPHeaderType RESPONSE = new HTTPHeaderType("RESPONSE");

        private string m_type;

        /// <summary>
        /// Private, so these six are the only instances.
        /// </summary>
        private HTTPHeaderType(string type) {
            this.m_type = type;
        }

        public string GetTypeString() {
            return this.m_type;
        }

        /// <summary>
        /// Matches by exact, case-sensitive string equality, so "get" or " GET" gives null. A null
        /// argument also gives null, because Equals is called on the stored string.
        /// </summary>
        public static HTTPHeaderType Parse(string str) {
            if (HTTPHeaderType.GET.GetTypeString().Equals(str)) {
                return GET;
            } else if (HTTPHeaderType.PUT.GetTypeString().Equals(str)) {
                return PUT;
            } else if (HTTPHeaderType.POST.GetTypeString().Equals(str)) {
                return POST;
            } else if (HTTPHeaderType.M_SEARCH.GetTypeString().Equals(str)) {
                return M_SEARCH;
            } else if (HTTPHeaderType.NOTIFY.GetTypeString().Equals(str)) {
                return NOTIFY;
            } else if (HTTPHeaderType.RESPONSE.GetTypeString().Equals(str)) {
                return RESPONSE;
            } else {
                return null;
            }
        }

    }

}
