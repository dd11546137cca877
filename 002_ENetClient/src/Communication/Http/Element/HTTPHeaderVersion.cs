/*
 * Holds the HTTP/1.0 and HTTP/1.1 version strings as shared instances. Parse maps an exact,
 * case-sensitive string to one of them and returns null for anything else, such as "HTTP/2" or
 * "http/1.1".
 */
using System;

namespace ENetClient.Communication.Http.Element {
    public class HTTPHeaderVersion {

        public static HTTPHeaderVersion HTTP1_0 = new HTTPHeaderVersion("HTTP/1.0");
        public static HTTPHeaderVersion HTTP1_1 = new HTTPHeaderVersion("HTTP/1.1");

        private string m_version;

        private HTTPHeaderVersion(string version) {
            this.m_version = version;
        }

        public string GetVersion() {
            return this.m_version;
        }

        public static HTTPHeaderVersion Parse(string str) {
            if (HTTPHeaderVersion.HTTP1_0.GetVersion().Equals(str)) {
                return HTTP1_0;
            } else if (HTTPHeaderVersion.HTTP1_1.GetVersion().Equals(str)) {
                return HTTP1_1;
            } else {
                return null;
            }
        }

    }

}
