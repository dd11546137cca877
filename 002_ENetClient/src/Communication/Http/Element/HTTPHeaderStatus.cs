/*
 * Maps HTTP status codes to shared instances that carry the code and its reason phrase. The 41
 * instances cover 100–101, 200–206, 300–307, 400–417 and 500–505, and the private constructor
 * keeps the set fixed to these. Parse returns the existing instance for a known code, so a parsed
 * status is the same object as its field and can be compared by reference. Any other code gives
 * null.
 */
using System;

namespace ENetClient.Communication.Http.Element {
    public class HTTPHeaderStatus {

        /// <summary>
        /// Informational codes; the text beside each code is the reason phrase that GetText
        /// returns.
        /// </summary>
        public static HTTPHeaderStatus STATUS_100 = new HTTPHeaderStatus(100, "Continue");
        public static HTTPHeaderStatus STATUS_101 = new HTTPHeaderStatus(101, "Switching Protocols");
        /// <summary>
        /// Success codes 200 through 206, in order and with no gaps.
        /// </summary>
        public static HTTPHeaderStatus STATUS_200 = new HTTPHeaderStatus(200, "OK");
        public static HTTPHeaderStatus STATUS_201 = new HTTPHeaderStatus(201, "Created");
        public static HTTPHeaderStatus STATUS_202 = new HTTPHeaderStatus(202, "Accepted");
        public static HTTPHeaderStatus STATUS_203 = new HTTPHeaderStatus(203, "Non-Authoritative Information"); 
        public static HTTPHeaderStatus STATUS_204 = new HTTPHeaderStatus(204, "No Content");
        public static HTTPHeaderStatus STATUS_205 = new HTTPHeaderStatus(205, "Reset Content");
        public static HTTPHeaderStatus STATUS_206 = new HTTPHeaderStatus(206, "Partial Content");

        /// <summary>
        /// Redirect codes 300 through 307; 306 keeps the phrase "Unused" exactly as written here.
        /// </summary>
        public static HTTPHeaderStatus STATUS_300 = new HTTPHeaderStatus(300, "Multiple Choices");
        public static HTTPHeaderStatus STATUS_301 = new HTTPHeaderStatus(301, "Moved Permanently");
        public static HTTPHeaderStatus STATUS_302 = new HTTPHeaderStatus(302, "Found");
        public static HTTPHeaderStatus STATUS_303 = new HTTPHeaderStatus(303, "See Other");
        public static HTTPHeaderStatus STATUS_304 = new HTTPHeaderStatus(304, "Not Modified");
        public static HTTPHeaderStatus STATUS_305 = new HTTPHeaderStatus(305, "Use Proxy");
        public static HTTPHeaderStatus STATUS_306 = new HTTPHeaderStatus(306, "Unused");
        public static HTTPHeaderStatus STATUS_307 = new HTTPHeaderStatus(307, "Temporary Redirect");

        /// <summary>
        /// Client error codes 400 through 417, all eighteen declared.
        /// </summary>
        public static HTTPHeaderStatus STATUS_400 = new HTTPHeaderStatus(400, "Bad Request");
        public static HTTPHeaderStatus STATUS_401 = new HTTPHeaderStatus(401, "Unauthorized");
        public static HTTPHeaderStatus STATUS_402 = new HTTPHeaderStatus(402, "Payment Required"); 
        public static HTTPHeaderStatus STATUS_403 = new HTTPHeaderStatus(403, "Forbidden");
        public static HTTPHeaderStatus STATUS_404 = new HTTPHeaderStatus(404, "Not Found");
        public static HTTPHeaderStatus STATUS_405 = new HTTPHeaderStatus(405, "Method Not Allowed");
        public static HTTPHeaderStatus STATUS_406 = new HTTPHeaderStatus(406, "Not Acceptable");
        public static HTTPHeaderStatus STATUS_407 = new HTTPHeaderStatus(407, "Proxy Authentication Required");
        public static HTTPHeaderStatus STATUS_408 = new HTTPHeaderStatus(408, "Request Timeout");
        public static HTTPHeaderStatus STATUS_409 = new HTTPHeaderStatus(409, "Conflict");
        public static HTTPHeaderStatus STATUS_410 = new HTTPHeaderStatus(410, "Gone");
        public static HTTPHeaderStatus STATUS_411 = new HTTPHeaderStatus(411, "Length Required");
        public static HTTPHeaderStatus STATUS_412 = new HTTPHeaderStatus(412, "Precondition Failed");
        public static HTTPHeaderStatus STATUS_413 = new HTTPHeaderStatus(413, "Request Entity Too Large");
        public static HTTPHeaderStatus STATUS_414 = new HTTPHeaderStatus(414, "Request-URI Too Long");
        public static HTTPHeaderStatus STATUS_415 = new HTTPHeaderStatus(415, "Unsupported Media Type");
        public static HTTPHeaderStatus STATUS_416 = new HTTPHeaderStatus(416, "Requested Range Not Satisfiable");
        public static HTTPHeaderStatus STATUS_417 = new HTTPHeaderStatus(417, "Expectation Failed");

        /// <summary>
        /// Server error codes 500 through 505; nothing above 505 is declared.
        /// </summary>
        public static HTTPHeaderStatus STATUS_500 = new HTTPHeaderStatus(500, "Internal Server Error");
        public static HTTPHeaderStatus STATUS_501 = new HTTPHeaderStatus(501, "Not Implemented");
        public static HTTPHeaderStatus STATUS_502 = new HTTPHeaderStatus(502, "Bad Gateway");
        public static HTTPHeaderStatus STATUS_503 = new HTTPHeaderStatus(503, "Service Unavailable");
        public static HTTPHeaderStatus STATUS_504 = new HTTPHeaderStatus(504, "Gateway Timeout");
        public static HTTPHeaderStatus STATUS_505 = new HTTPHeaderStatus(505, "HTTP Version Not Supported");

        /// <summary>
        /// Set once in the constructor. There are no setters, so an instance's code and text never
        /// change after it is created.
        /// </summary>
        private int m_statusCode;
        private string m_statusText;

        /// <summary>
        /// Private, so only the fields above can create instances.
        /// </summary>
        private HTTPHeaderStatus(int code, string text) {
            this.m_statusCode = code;
            this.m_statusText = text;
        }

        /// <summary>
        /// Returns the numeric code, for example 404 for STATUS_404; Parse matches against this
        /// value.
        /// </summary>
        public int GetCode()  {
            return this.m_statusCode;
        }

        /// <summary>
        /// Returns only the reason phrase without the code, for example "Not Found".
        /// </summary>
        public string GetText() {
            return this.m_statusText;
        }

        /// <summary>
        /// Checks the codes in ascending order until one matches; since each code appears once, the
        /// order does not change the result. Inputs such as 308, 418 or 0 match nothing and fall
        /// through to null, so callers must handle a null result.
        /// </summary>
        public static HTTPHeaderStatus Parse(int code)  {
            // Comparing against GetCode rather than a literal ties Parse to the values given in
            // the field declarations.
            if (HTTPHeaderStatus.STATUS_100.GetCode() == code) {
                // Returns the shared field itself; no new instance is made.
                return STATUS_100;
            } else if (HTTPHeaderStatus.STATUS_101.GetCode() == code) {
                return STATUS_101;
            } else if (HTTPHeaderStatus.STATUS_200.GetCode() == code) {
                return STATUS_200;
            } else if (HTTPHeaderStatus.STATUS_201.GetCode() == code) {
                return STATUS_201;
            } else if (HTTPHeaderStatus.STATUS_202.GetCode() == code) {
                return STATUS_202;
            } else if (HTTPHeaderStatus.STATUS_203.GetCode() == code) {
                return STATUS_203;
            } else if (HTTPHeaderStatus.STATUS_204.GetCode() == code) {
                return STATUS_204;
            } else if (HTTPHeaderStatus.STATUS_205.GetCode() == code) {
                return STATUS_205;
            } else if (HTTPHeaderStatus.STATUS_206.GetCode() == code) {
                // The 3xx checks begin here, after all seven 2xx codes have failed to match.
                return STATUS_206;
            } else if (HTTPHeaderStatus.STATUS_300.GetCode() == code) {
                return STATUS_300;
            } else if (HTTPHeaderStatus.STATUS_301.GetCode() == code) {
                return STATUS_301;
            } else if (HTTPHeaderStatus.STATUS_302.GetCode() == code) {
                return STATUS_302;
            } else if (HTTPHeaderStatus.STATUS_303.GetCode() == code) {
                return STATUS_303;
            } else if (HTTPHeaderStatus.STATUS_304.GetCode() == code) {
                return STATUS_304;
            } else if (HTTPHeaderStatus.STATUS_305.GetCode() == code) {
                return STATUS_305;
            } else if (HTTPHeaderStatus.STATUS_306.GetCode() == code) {
                return STATUS_306;
            } else if (HTTPHeaderStatus.STATUS_307.GetCode() == code) {
                return STATUS_307;
            } else if (HTTPHeaderStatus.STATUS_400.GetCode() == code) {
                // The 4xx checks begin here and run through 417.
                return STATUS_400;
            } else if (HTTPHeaderStatus.STATUS_401.GetCode() == code) {
                return STATUS_401;
            } else if (HTTPHeaderStatus.STATUS_402.GetCode() == code) {
                return STATUS_402;
            } else if (HTTPHeaderStatus.STATUS_403.GetCode() == code) {
                return STATUS_403;
            } else if (HTTPHeaderStatus.STATUS_404.GetCode() == code) {
                return STATUS_404;
            } else if (HTTPHeaderStatus.STATUS_405.GetCode() == code) {
                return STATUS_405;
            } else if (HTTPHeaderStatus.STATUS_406.GetCode() == code) {
                return STATUS_406;
            } else if (HTTPHeaderStatus.STATUS_407.GetCode() == code) {
                return STATUS_407;
            } else if (HTTPHeaderStatus.STATUS_408.GetCode() == code) {
                return STATUS_408;
            } else if (HTTPHeaderStatus.STATUS_409.GetCode() == code) {
                return STATUS_409;
            } else if (HTTPHeaderStatus.STATUS_410.GetCode() == code) {
                return STATUS_410;
            } else if (HTTPHeaderStatus.STATUS_411.GetCode() == code) {
                return STATUS_411;
            } else if (HTTPHeaderStatus.STATUS_412.GetCode() == code) {
                return STATUS_412;
            } else if (HTTPHeaderStatus.STATUS_413.GetCode() == code) {
                return STATUS_413;
            } else if (HTTPHeaderStatus.STATUS_414.GetCode() == code) {
                return STATUS_414;
            } else if (HTTPHeaderStatus.STATUS_415.GetCode() == code) {
                return STATUS_415;
            } else if (HTTPHeaderStatus.STATUS_416.GetCode() == code) {
                return STATUS_416;
            } else if (HTTPHeaderStatus.STATUS_417.GetCode() == code) {
                return STATUS_417;
            } else if (HTTPHeaderStatus.STATUS_500.GetCode() == code) {
                // The 5xx checks begin at 500 and end at 505.
                return STATUS_500;
            } else if (HTTPHeaderStatus.STATUS_501.GetCode() == code) {
                return STATUS_501;
            } else if (HTTPHeaderStatus.STATUS_502.GetCode() == code) {
                return STATUS_502;
            } else if (HTTPHeaderStatus.STATUS_503.GetCode() == code) {
                return STATUS_503;
            } else if (HTTPHeaderStatus.STATUS_504.GetCode() == code) {
                return STATUS_504;
            } else if (HTTPHeaderStatus.STATUS_505.GetCode() == code) {
                return STATUS_505;
            } else {
                return null;
            }
        }

    }

}
