/*
 * Declares the pair of conversions between raw attachment bytes and a map of parts keyed by
 * content ID.
 */
using ENetClient.Communication.Http.Element;
using System.Collections.Generic;

namespace ENetClient.Communication.Http.Attachment {
    public interface IAttachment {

        void FromBytes(byte[] bytes, HTTPDocumentType mainType, IHTTPDocumentReceiver receiver);
        byte[] ToBytes(IDictionary<string, HTTPPart> data, HTTPDocumentType mainType);

    }

}
