using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ENetClient.Communication.Http;
using ENetClient.Communication.Http.Element;
using Xunit;

namespace ENetClient.Tests
{
    public class HttpTests
    {
        private static HTTPPart Part(string contentType, byte[] content)
        {
            HTTPPart part = new HTTPPart();
            part.SetProperties(new Dictionary<string, string> { { HTTPAttribute.CONTENT_TYPE.GetAttribute(), contentType } });
            part.SetContent(content);
            return part;
        }

        /// <summary>
        /// Answers every document with the list of the parts it received.
        /// </summary>
        private class Server : AbstractHTTPServer
        {
            public HTTPHeader Header;
            public IDictionary<string, HTTPPart> Data;
            public Exception Error;

            public Server() : base(false) { }

            public override void OnHTTPDocumentReceived(AbstractHTTPSpot spot, TcpClient tcpClient, HTTPHeader header, IDictionary<string, HTTPPart> data)
            {
                Header = header;
                Data = data;
                HTTPHeader answer = new HTTPHeader();
                answer.SetStatus(HTTPHeaderStatus.STATUS_201, null);
                string parts = string.Join(",", data.Keys.OrderBy(k => k));
                SendHTTPDocument(tcpClient, answer, AttachmentType.MIME, ConnectionType.CLOSE,
                    new Dictionary<string, HTTPPart> { { "", Part("text/plain", Encoding.UTF8.GetBytes(parts)) } });
            }

            public override void OnThrowable(AbstractHTTPSpot spot, TcpClient tcpClient, Exception throwable) { Error = throwable; }
            public override void OnConnectionEstablished(AbstractHTTPSpot spot, TcpClient tcpClient) { }
            public override void OnConnectionClosed(AbstractHTTPSpot spot, TcpClient tcpClient) { }
            public override void OnConnectionTimeout(AbstractHTTPSpot spot, TcpClient tcpClient) { }
        }

        private class Client : AbstractHTTPClient
        {
            public readonly ManualResetEvent Answered = new ManualResetEvent(false);
            public HTTPHeader Header;
            public IDictionary<string, HTTPPart> Data;
            public Exception Error;

            public override void OnHTTPDocumentReceived(AbstractHTTPSpot spot, TcpClient tcpClient, HTTPHeader header, IDictionary<string, HTTPPart> data)
            {
                Header = header;
                Data = data;
                Answered.Set();
            }

            public override void OnThrowable(AbstractHTTPSpot spot, TcpClient tcpClient, Exception throwable) { Error = throwable; }
            public override void OnConnectionEstablished(AbstractHTTPSpot spot, TcpClient tcpClient) { }
            public override void OnConnectionClosed(AbstractHTTPSpot spot, TcpClient tcpClient) { }
            public override void OnConnectionTimeout(AbstractHTTPSpot spot, TcpClient tcpClient) { }
        }

        [Fact]
        public void ADocumentWithAMimeAttachmentReachesTheServerAndItsAnswerComesBack()
        {
            Server server = new Server();
            server.Start(0);
            Client client = new Client();
            try
            {
                TcpClient connection = client.Connect("127.0.0.1", ((IPEndPoint)server.GetTCPListener().LocalEndpoint).Port);
                HTTPHeader request = new HTTPHeader();
                request.SetType(HTTPHeaderType.POST);
                request.SetURI("/documents");
                byte[] attachment = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                client.SendHTTPDocument(connection, request, AttachmentType.MIME, ConnectionType.KEEP_ALIVE, new Dictionary<string, HTTPPart> {
                    { "document", Part("text/xml", Encoding.UTF8.GetBytes("<document>\r\n</document>")) },
                    { "attachment", Part("application/octet-stream", attachment) } });

                Assert.True(client.Answered.WaitOne(10000), "no answer; server: " + server.Error + ", client: " + client.Error);
                Assert.Same(HTTPHeaderType.POST, server.Header.GetHeaderType());
                Assert.Equal("/documents", server.Header.GetURI());
                Assert.Equal("<document>\r\n</document>", Encoding.UTF8.GetString(server.Data["document"].GetContent()));
                Assert.Equal("text/xml", server.Data["document"].GetProperties()[HTTPAttribute.CONTENT_TYPE.GetAttribute()]);
                Assert.Equal(attachment, server.Data["attachment"].GetContent());
                Assert.Same(HTTPHeaderStatus.STATUS_201, client.Header.GetStatus());
                Assert.Equal("attachment,document", Encoding.UTF8.GetString(client.Data[""].GetContent()));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AServerStartsWithANegativeConnectionLimit()
        {
            Server server = new Server();
            server.Start(0, -1);
            server.Stop();
        }

        [Theory]
        [InlineData("Transfer-Encoding: chunked\r\n\r\n5\r\nHel", "lo\r\n0\r\n\r\n", "Hello")]
        [InlineData("transfer-encoding: chunked\r\n\r\n5\r\nHello\r\n0\r\n\r\n", "", "Hello")]
        [InlineData("Content-Length: 7\r\n\r\n\r\nHello", "", "\r\nHello")]
        public void AResponseBodyComesBackWhole(string first, string second, string body)
        {
            TcpListener box = new TcpListener(IPAddress.Loopback, 0);
            box.Start();
            Client client = new Client();
            try
            {
                client.Connect("127.0.0.1", ((IPEndPoint)box.LocalEndpoint).Port);
                using (TcpClient peer = box.AcceptTcpClient())
                {
                    byte[] head = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n" + first);
                    peer.GetStream().Write(head, 0, head.Length);
                    Thread.Sleep(200);
                    peer.GetStream().Write(Encoding.UTF8.GetBytes(second), 0, second.Length);
                    Assert.True(client.Answered.WaitOne(5000), "no answer; client: " + client.Error);
                }
                Assert.Equal(body, Encoding.UTF8.GetString(client.Data[""].GetContent()));
            }
            finally
            {
                box.Stop();
            }
        }

        [Fact]
        public void FormattedPropertiesKeepEachHeaderOnce()
        {
            IDictionary<string, string> properties = new Dictionary<string, string> { { "content-type", "text/plain" } };
            HTTPAttributeManager.FormatProperties(properties);
            Assert.Equal("Content-Type: text/plain\r\n\r\n", Encoding.UTF8.GetString(HTTPAttributeManager.ToBytes(properties)));
        }
    }
}
