namespace ENetClient.Communication.Ssdp
{
    /// <summary>
    /// Search target (ST header) of an SSDP M-SEARCH request.
    /// </summary>
    public class TargetType
    {
        public static TargetType SSDP_ALL = new TargetType("ssdp:all");
        private string m_type;

        private TargetType(string type)
        {
            this.m_type = type;
        }

        public string GetTypeString()
        {
            return this.m_type;
        }
    }
}
