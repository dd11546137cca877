using System.Collections.Generic;
using System.Text;

/// <summary>
/// Parameters hc_micromatic.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameters hc_micromatic.
  /// </summary>
  public class Parameters_hc_micromatic : AbstractParameters
  {
    private const string PLUGIN_ID = "hc-micromatic";

    private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

    public Parameters_hc_micromatic()
    {
      IDictionary<string, object> ipaddress = new Dictionary<string, object>();
      ipaddress["key"] = "ipaddress";
      ipaddress["name"] = "micromatic.gateway.ip";
      // A discovery setting: the entry screen can search for a "micromaticgateway" device, and the
      // address must match IP_REGEX.
      ipaddress["type"] = DISCOVERY_PARAMETER_TYPE;
      ipaddress["search"] = "micromaticgateway";
      ipaddress["regex"] = IP_REGEX;
      m_parameterInfo.Add(ipaddress);
    }

    public override string GetPluginID()
    {
      return PLUGIN_ID;
    }

    public override IList<IDictionary<string, object>> GetParameterInfo()
    {
      return m_parameterInfo;
    }

    public override byte[] CreateProjectData(IDictionary<string, object> configuration)
    {
      object ipaddress;
      if(!configuration.TryGetValue("ipaddress", out ipaddress) || !(ipaddress is string)) return null;

      double indexerSpeed = 0.9;

      return Encoding.UTF8.GetBytes("http://" + (string)ipaddress + " " + indexerSpeed);
    }
  }
}
