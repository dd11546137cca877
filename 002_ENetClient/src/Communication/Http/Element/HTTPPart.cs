/*
 * A mutable holder for one part: an ID, a map of header names to values, and raw content.
 */
using System.Collections.Generic;

namespace ENetClient.Communication.Http.Element {
    public class HTTPPart {

        /// <summary>
        /// The ID starts as an empty string, while properties and content stay null until set.
        /// </summary>
        private string m_id = "";
        private IDictionary<string, string> m_properties;
        private byte[] m_content;

        public HTTPPart() {}

        public void SetID(string id) {
            this.m_id = id;
        }

        public string GetID() {
            return this.m_id;
        }

        /// <summary>
        /// Stores the given map itself, so later changes made through another reference show up
        /// here; SetContent does the same with the array.
        /// </summary>
        public void SetProperties(IDictionary<string, string> properties) {
            this.m_properties = properties;
        }

        public IDictionary<string, string> GetProperties() {
            return this.m_properties;
        }

        public void SetContent(byte[] content) {
            this.m_content = content;
        }

        public byte[] GetContent() {
            return this.m_content;
        }

    }

}
