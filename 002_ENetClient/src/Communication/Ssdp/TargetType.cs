namespace ENetClient.Communication.Ssdp
{
    /// <summary>
    /// Search target (ST header) of an SSDP M-SEARCH request.
    /// </summary>
    public sealed class TargetType
    {
        public static readonly TargetType SSDP_ALL = new TargetType("ssdp:all");

        private readonly string m_value;

        private TargetType(string value)
        {
            m_value = value;
        }

        public override string ToString()
        {
            return m_value;
        }
    }
}
