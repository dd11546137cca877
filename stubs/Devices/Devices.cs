// Stands in for the devices the client finds and checks on its network (not on these machines):
//   Devices.exe enetbox <address> <friendlyName> <manufacturer> <serialNumber> <webRootFolder>
//     the box server: mDNS service "enet-server secure web service._enet._tcp.local" with a
//     deviceSerialNumber= TXT string, gen-desc.xml on port 4004, its web GUI root folder on port 80.
//   Devices.exe tksipgateway <address>
//     the TKS IP gateway: answers the UDP search on port 31337 with its address at bytes 14-17,
//     serves /images/login/laden.png on port 80.
//   Devices.exe micromaticgateway <address> <serverName>
//     the MicroMatic gateway: answers SSDP M-SEARCH on 239.255.255.250:1900 and serves its web
//     page on port 80, both naming itself by <serverName> in the SERVER header.
// Each serves on <address> and runs until it is ended.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Makaretu.Dns;

static class Devices
{
    static void Main(string[] args)
    {
        IPAddress address = IPAddress.Parse(args[1]);
        if (args[0] == "enetbox")
        {
            ServiceProfile profile = new ServiceProfile("enet-server secure web service", "_enet._tcp", 80, new[] { address });
            profile.AddProperty("deviceSerialNumber", args[4]);
            ServiceDiscovery serviceDiscovery = new ServiceDiscovery();
            serviceDiscovery.AnswersContainsAdditionalRecords = true;
            serviceDiscovery.Advertise(profile);
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            byte[] description = Encoding.UTF8.GetBytes(new XDocument(new XElement(ns + "root", new XElement(ns + "device",
                new XElement(ns + "friendlyName", args[2]), new XElement(ns + "manufacturer", args[3]), new XElement(ns + "serialNumber", args[4])))).ToString());
            Serve(address, 4004, path => path == "/gen-desc.xml" ? description : null, null);
            string root = Path.GetFullPath(args[5]);
            Serve(address, 80, path =>
            {
                string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (Directory.Exists(file)) file = Path.Combine(file, "index.html");
                return file.StartsWith(root) && File.Exists(file) ? File.ReadAllBytes(file) : null;
            }, null);
        }
        else if (args[0] == "tksipgateway")
        {
            MemoryStream image = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(16, 16)) bitmap.Save(image, ImageFormat.Png);
            Serve(address, 80, path => path == "/images/login/laden.png" ? image.ToArray() : null, null);
            UdpClient udpClient = new UdpClient(31337);
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udpClient.Receive(ref from);
                if (request.Length != 60 || request[0] != 1) continue;
                byte[] answer = new byte[60];
                address.GetAddressBytes().CopyTo(answer, 14);
                // The client listens on the port it searches on.
                udpClient.Send(answer, answer.Length, new IPEndPoint(from.Address, 31337));
            }
        }
        else if (args[0] == "micromaticgateway")
        {
            string server = args[2];
            string usn = "uuid:" + Guid.NewGuid();
            Serve(address, 80, path => path == "/" ? Encoding.UTF8.GetBytes("<html><head><title>" + server + "</title></head><body>" + server + "</body></html>") : null, server);
            UdpClient listener = new UdpClient();
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            listener.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), address);
            UdpClient sender = new UdpClient(new IPEndPoint(address, 0));
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string request = Encoding.UTF8.GetString(listener.Receive(ref from));
                if (!request.StartsWith("M-SEARCH") || !(request.Contains("ST: ssdp:all") || request.Contains("ST: upnp:rootdevice"))) continue;
                byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: http://" + address + "/\r\nSERVER: " + server
                    + "\r\nST: upnp:rootdevice\r\nUSN: " + usn + "::upnp:rootdevice\r\n\r\n");
                sender.Send(answer, answer.Length, from);
            }
        }
        Thread.Sleep(Timeout.Infinite);
    }

    // Serves http://<address>:<port>/ on its own thread; content gives a path's body, null for 404.
    static void Serve(IPAddress address, int port, Func<string, byte[]> content, string server)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://" + address + ":" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                byte[] body = content(path);
                if (server != null) context.Response.Headers["Server"] = server;
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentType = System.Web.MimeMapping.GetMimeMapping(path.EndsWith("/") ? "index.html" : path);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
