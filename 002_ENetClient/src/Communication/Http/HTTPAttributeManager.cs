/*
 * Converts HTTP header fields between raw "Name: value" lines and a string dictionary, normalising
 * the names of known attributes to one canonical spelling. FromBytes parses one line into the
 * dictionary and canonicalises its key through FormatPropertyKey, so later lookups by
 * HTTPAttribute constants work whatever case the peer sent. ToBytes writes the dictionary back out
 * as CRLF-terminated lines plus the blank line that ends a header block. FormatProperties
 * canonicalises the keys of an existing dictionary in place.
 */
using ENetClient.Communication.Http.Element;
using System;
using System.Collections.Generic;
using System.Text;

namespace ENetClient.Communication.Http
{
    public static class HTTPAttributeManager
    {
        public static void FormatProperties(IDictionary<string, string> properties)
        {
            // Iterates a copy so entries can be added to and removed from the original during the
            // loop without invalidating the enumerator.
            foreach (var pair in new Dictionary<string, string>(properties))
            {
                var key = pair.Key;
                // Null and empty keys are left as they are.
                if (key != null && !"".Equals(key))
                {
                    var formattedKey = HTTPAttributeManager.FormatPropertyKey(key);
                    // Only keys whose spelling changes are moved, for example a lower-case
                    // content-length becomes HTTPAttribute.CONTENT_LENGTH's spelling. If that
                    // spelling already exists, its value is overwritten by this entry's value.
                    if (!formattedKey.Equals(key))
                    {
                        (properties)[formattedKey] = pair.Value;
                        properties.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// The colon that separates a header name from its value, plus the space, CR and LF used
        /// when writing lines.
        /// </summary>
        private const byte ATTRIBUTE_ASSIGNMENT_CHARACTER = 58;
        private const byte SP_BYTE = 32;
        private const byte CR_BYTE = 13;
        private const byte LF_BYTE = 10;

        /// <summary>
        /// Compares the key case-insensitively under the invariant culture against each known
        /// attribute in turn and returns that attribute's own spelling. Any other key comes back
        /// unchanged, so unknown headers keep the sender's case.
        /// </summary>
        private static string FormatPropertyKey(string key)
        {
            if (HTTPAttribute.HOST.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.HOST.GetAttribute();
            }
            if (HTTPAttribute.SERVER.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.SERVER.GetAttribute();
            }
            if (HTTPAttribute.REFERER.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.REFERER.GetAttribute();
            }
            if (HTTPAttribute.USER_AGENT.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.USER_AGENT.GetAttribute();
            }
            if (HTTPAttribute.LOCATION.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.LOCATION.GetAttribute();
            }
            if (HTTPAttribute.CACHE_CONTROL.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.CACHE_CONTROL.GetAttribute();
            }
            if (HTTPAttribute.COOKIE.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.COOKIE.GetAttribute();
            }
            if (HTTPAttribute.SET_COOKIE.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.SET_COOKIE.GetAttribute();
            }
            if (HTTPAttribute.ACCEPT_LANGUAGE.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.ACCEPT_LANGUAGE.GetAttribute();
            }
            if (HTTPAttribute.MAN.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.MAN.GetAttribute();
            }
            if (HTTPAttribute.MX.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.MX.GetAttribute();
            }
            if (HTTPAttribute.ST.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.ST.GetAttribute();
            }
            if (HTTPAttribute.EXT.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.EXT.GetAttribute();
            }
            if (HTTPAttribute.USN.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.USN.GetAttribute();
            }
            if (HTTPAttribute.CONTENT_TYPE.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.CONTENT_TYPE.GetAttribute();
            }
            if (HTTPAttribute.CONTENT_LENGTH.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.CONTENT_LENGTH.GetAttribute();
            }
            if (HTTPAttribute.CONTENT_ID.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.CONTENT_ID.GetAttribute();
            }
            if (HTTPAttribute.CONNECTION.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.CONNECTION.GetAttribute();
            }
            if (HTTPAttribute.TRANSFER_ENCODING.GetAttribute().Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return HTTPAttribute.TRANSFER_ENCODING.GetAttribute();
            }
            return key;
        }

        public static void FromBytes(IDictionary<string, string> properties, byte[] bytes)
        {
            // The scan runs from index 1 to the second-to-last byte, so at least one name byte
            // must come before the colon. A line with no colon in that range adds nothing.
            var length = bytes.Length - 1;
            for (var i = 1; i < length; i++)
            {
                if (bytes[i] == HTTPAttributeManager.ATTRIBUTE_ASSIGNMENT_CHARACTER)
                {
                    // The name is everything before the colon and the value everything after it,
                    // both trimmed: "Host:  x " gives key Host and value x.
                    var keyBytes = new byte[i];
                    Array.Copy(bytes, 0, keyBytes, 0, i);
                    var valueBytes = new byte[length - i];
                    Array.Copy(bytes, i + 1, valueBytes, 0, valueBytes.Length);
                    var key = System.Text.Encoding.UTF8.GetString(keyBytes).Trim();
                    var value = System.Text.Encoding.UTF8.GetString(valueBytes).Trim();
                    (properties)[HTTPAttributeManager.FormatPropertyKey(key)] = value;
                    // Only the first colon splits the line, so values that contain colons, such as
                    // host:port, stay whole.
                    return;
                }
            }
        }

        public static byte[] ToBytes(IDictionary<string, string> properties)
        {
            // Each entry becomes name, colon, space, value and CRLF, in the dictionary's
            // enumeration order.
            var buffer = new ByteBuffer();
            foreach (var entry in properties)
            {
                var key = System.Text.Encoding.UTF8.GetBytes(entry.Key);
                var value = System.Text.Encoding.UTF8.GetBytes(entry.Value);
                buffer.AddBytes(key);
                buffer.AddBytes(new byte[] { ATTRIBUTE_ASSIGNMENT_CHARACTER, SP_BYTE });
                buffer.AddBytes(value);
                buffer.AddBytes(new byte[] { CR_BYTE, LF_BYTE });
            }
            // The extra CRLF forms the blank line that ends the header block, so an empty
            // dictionary yields just those two bytes.
            buffer.AddBytes(new byte[] { CR_BYTE, LF_BYTE });
            return buffer.GetBytes();
        }
    }

}
