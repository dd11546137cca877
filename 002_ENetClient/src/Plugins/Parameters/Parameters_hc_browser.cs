using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Parameters hc_browser.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameters hc_browser.
  /// </summary>
  public class Parameters_hc_browser : AbstractParameters
  {
    private const string PLUGIN_ID = "hc-browser";

    private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

    public Parameters_hc_browser()
    {
      IDictionary<string, object> text = new Dictionary<string, object>();
      // Setting keys "url" and "scale" must match what CreateProjectData reads.
      text["key"] = "url";
      text["name"] = "browser.url";
      text["type"] = INLINE_TEXT_PARAMETER_TYPE;
      text["max"] = 255;
      text["regex"] = URL_REGEX;
      m_parameterInfo.Add(text);

      IDictionary<string, object> list = new Dictionary<string, object>();
      list["key"] = "scale";
      list["name"] = "browser.scale";
      list["type"] = LIST_PARAMETER_TYPE;
      IList<IDictionary<string, object>> scales = new List<IDictionary<string, object>>();
      // Scale values are doubles, with 1.0 shown as "off". The entries are listed in ascending
      // order even though the variable names are not.
      IDictionary<string, object> scale = new Dictionary<string, object>();
      scale["value"] = 0.25;
      scale["name"] = "browser.scale.25";
      scales.Add(scale);
      IDictionary<string, object> scale_2 = new Dictionary<string, object>();
      scale_2["value"] = 0.33;
      scale_2["name"] = "browser.scale.33";
      scales.Add(scale_2);
      IDictionary<string, object> scale_3 = new Dictionary<string, object>();
      scale_3["value"] = 0.5;
      scale_3["name"] = "browser.scale.50";
      scales.Add(scale_3);
      IDictionary<string, object> scale_4 = new Dictionary<string, object>();
      scale_4["value"] = 0.67;
      scale_4["name"] = "browser.scale.67";
      scales.Add(scale_4);
      IDictionary<string, object> scale_5 = new Dictionary<string, object>();
      scale_5["value"] = 0.75;
      scale_5["name"] = "browser.scale.75";
      scales.Add(scale_5);
      IDictionary<string, object> scale_11 = new Dictionary<string, object>();
      scale_11["value"] = 0.9;
      scale_11["name"] = "browser.scale.90";
      scales.Add(scale_11);
      IDictionary<string, object> scale_10 = new Dictionary<string, object>();
      scale_10["value"] = 1.0;
      scale_10["name"] = "browser.scale.off";
      scales.Add(scale_10);
      IDictionary<string, object> scale_6 = new Dictionary<string, object>();
      scale_6["value"] = 1.1;
      scale_6["name"] = "browser.scale.110";
      scales.Add(scale_6);
      IDictionary<string, object> scale_7 = new Dictionary<string, object>();
      scale_7["value"] = 1.25;
      scale_7["name"] = "browser.scale.125";
      scales.Add(scale_7);
      IDictionary<string, object> scale_8 = new Dictionary<string, object>();
      scale_8["value"] = 1.5;
      scale_8["name"] = "browser.scale.150";
      scales.Add(scale_8);
      IDictionary<string, object> scale_9 = new Dictionary<string, object>();
      scale_9["value"] = 1.75;
      scale_9["name"] = "browser.scale.175";
      scales.Add(scale_9);
      IDictionary<string, object> scale_12 = new Dictionary<string, object>();
      scale_12["value"] = 2.0;
      scale_12["name"] = "browser.scale.200";
      scales.Add(scale_12);
      IDictionary<string, object> scale_13 = new Dictionary<string, object>();
      scale_13["value"] = 2.5;
      scale_13["name"] = "browser.scale.250";
      scales.Add(scale_13);
      IDictionary<string, object> scale_14 = new Dictionary<string, object>();
      scale_14["value"] = 3.0;
      scale_14["name"] = "browser.scale.300";
      scales.Add(scale_14);
      IDictionary<string, object> scale_15 = new Dictionary<string, object>();
      scale_15["value"] = 4.0;
      scale_15["name"] = "browser.scale.400";
      scales.Add(scale_15);
      IDictionary<string, object> scale_16 = new Dictionary<string, object>();
      scale_16["value"] = 5.0;
      scale_16["name"] = "browser.scale.500";
      scales.Add(scale_16);
      list[LIST_PARAMETER_TYPE] = scales;
      m_parameterInfo.Add(list);

      // Added after the entry is in the list, which works because the list holds the same
      // dictionary object.
      list["default"] = 0.9;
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
      object url;
      if(!configuration.TryGetValue("url", out url) || !(url is string)) return null;
      object scaleObject;
      // A missing scale falls back to 1.0 (no zoom), not to the list default of 0.9.
      if(!configuration.TryGetValue("scale", out scaleObject))
      {
        scaleObject = 1.0;
      }
      double scale;
      // The scale is parsed from its text form (with a decimal point), so it may arrive as a double
      // or a string. Text that cannot be parsed also gives 1.0.
      if(!Double.TryParse(Convert.ToString(scaleObject, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
      {
        scale = 1.0;
      }

      // Written with a decimal point, as BrowserQuadContent reads it.
      return Encoding.UTF8.GetBytes((string)url + " " + scale.ToString(CultureInfo.InvariantCulture));
    }
  }
}
