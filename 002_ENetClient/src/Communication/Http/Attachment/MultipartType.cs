/*
 * Holds two multipart subtype strings, related and form-data, as fixed shared instances behind a
 * private constructor.
 */
namespace ENetClient.Communication.Http.Attachment {
    public class MultipartType {

        public static MultipartType RELATED = new MultipartType("related");
        public static MultipartType FORM_DATA = new MultipartType("form-data");

        private string m_type;

        private MultipartType(string type) {
            this.m_type = type;
        }

        public string GetTypeString() {
            return this.m_type;
        }

    }

}
