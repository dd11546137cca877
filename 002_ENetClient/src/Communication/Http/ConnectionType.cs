/*
 * Fixed set of Connection header values, close and keep-alive; the private constructor allows no
 * instances beyond these two.
 */
namespace ENetClient.Communication.Http
{
    public class ConnectionType
    {
        public static ConnectionType CLOSE = new ConnectionType("close");
        public static ConnectionType KEEP_ALIVE = new ConnectionType("keep-alive");
        private string m_type;

        private ConnectionType(string type)
        {
            this.m_type = type;
        }

        public string GetTypeString()
        {
            return this.m_type;
        }
    }

}
