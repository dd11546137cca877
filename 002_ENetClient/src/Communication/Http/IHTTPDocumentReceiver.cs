/*
 * Callback that receives a parsed document; Dime calls it with a null client and header and passes
 * only the part map.
 */
using ENetClient.Communication.Http.Element;
using System.Collections.Generic;
using System.Net.Sockets;

namespace ENetClient.Communication.Http {
    public interface IHTTPDocumentReceiver {

        void OnHTTPDocumentReceived(TcpClient tcpClient, HTTPHeader header, IDictionary<string, HTTPPart> data);

    }

}
