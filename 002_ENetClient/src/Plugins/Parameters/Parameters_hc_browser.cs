/*
 * Describes the two settings of the built-in browser plug-in, a URL and a zoom scale, and packs a
 * chosen configuration into project data. The constructor builds a text entry carrying URL_REGEX
 * and a list of scale choices whose default is 0.9. CreateProjectData writes the URL and the scale
 * into a single space-separated UTF-8 string.
 */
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

    /// <summary>
    /// Returned by reference through GetParameterInfo, so every caller sees the same entries.
    /// </summary>
    private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

    public Parameters_hc_browser()
    {
      IDictionary<string, object> text = new Dictionary<string, object>();
      text["key"] = "url";
      text["name"] = "browser.url";
      text["type"] = INLINE_TEXT_PARAMETER_TYPE;
      // The URL entry carries "max" 255 and no "min"; its regex is passed along as data with the
      // entry.
      text["max"] = 255;
      text["regex"] = URL_REGEX;
      m_parameterInfo.Add(text);

      IDictionary<string, object> list = new Dictionary<string, object>();
      list["key"] = "scale";
      list["name"] = "browser.scale";
      list["type"] = LIST_PARAMETER_TYPE;
      IList<IDictionary<string, object>> scales = new List<IDictionary<string, object>>();
      // Scale values are doubles, with 1.0 shown as "off". The entries are listed in ascending
      // order.
      IDictionary<string, object> scale25 = new Dictionary<string, object>();
      // Each name follows the percentage of its value; for example, 0.33 is listed as
      // "browser.scale.33".
      scale25["value"] = 0.25;
      scale25["name"] = "browser.scale.25";
      scales.Add(scale25);
      IDictionary<string, object> scale33 = new Dictionary<string, object>();
      scale33["value"] = 0.33;
      scale33["name"] = "browser.scale.33";
      scales.Add(scale33);
      IDictionary<string, object> scale50 = new Dictionary<string, object>();
      scale50["value"] = 0.5;
      scale50["name"] = "browser.scale.50";
      scales.Add(scale50);
      IDictionary<string, object> scale67 = new Dictionary<string, object>();
      scale67["value"] = 0.67;
      scale67["name"] = "browser.scale.67";
      scales.Add(scale67);
      IDictionary<string, object> scale75 = new Dictionary<string, object>();
      scale75["value"] = 0.75;
      scale75["name"] = "browser.scale.75";
      scales.Add(scale75);
      IDictionary<string, object> scale90 = new Dictionary<string, object>();
      scale90["value"] = 0.9;
      scale90["name"] = "browser.scale.90";
      scales.Add(scale90);
      IDictionary<string, object> scaleOff = new Dictionary<string, object>();
      scaleOff["value"] = 1.0;
      scaleOff["name"] = "browser.scale.off";
      scales.Add(scaleOff);
      IDictionary<string, object> scale110 = new Dictionary<string, object>();
      scale110["value"] = 1.1;
      scale110["name"] = "browser.scale.110";
      scales.Add(scale110);
      IDictionary<string, object> scale125 = new Dictionary<string, object>();
      scale125["value"] = 1.25;
      scale125["name"] = "browser.scale.125";
      scales.Add(scale125);
      IDictionary<string, object> scale150 = new Dictionary<string, object>();
      scale150["value"] = 1.5;
      scale150["name"] = "browser.scale.150";
      scales.Add(scale150);
      IDictionary<string, object> scale175 = new Dictionary<string, object>();
      scale175["value"] = 1.75;
      scale175["name"] = "browser.scale.175";
      scales.Add(scale175);
      IDictionary<string, object> scale200 = new Dictionary<string, object>();
      scale200["value"] = 2.0;
      scale200["name"] = "browser.scale.200";
      scales.Add(scale200);
      IDictionary<string, object> scale250 = new Dictionary<string, object>();
      scale250["value"] = 2.5;
      scale250["name"] = "browser.scale.250";
      scales.Add(scale250);
      IDictionary<string, object> scale300 = new Dictionary<string, object>();
      scale300["value"] = 3.0;
      scale300["name"] = "browser.scale.300";
      scales.Add(scale300);
      IDictionary<string, object> scale400 = new Dictionary<string, object>();
      scale400["value"] = 4.0;
      scale400["name"] = "browser.scale.400";
      scales.Add(scale400);
      IDictionary<string, object> scale500 = new Dictionary<string, object>();
      scale500["value"] = 5.0;
      scale500["name"] = "browser.scale.500";
      scales.Add(scale500);
      // The choices go under the "list" key, which matches LIST_PARAMETER_TYPE.
      list[LIST_PARAMETER_TYPE] = scales;
      m_parameterInfo.Add(list);

      // This is set after the entry was added to m_parameterInfo, but the list holds the same
      // dictionary object, so the default still appears there; 0.9 is itself one of the listed
      // values.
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

    /// <summary>
    /// Returns null unless "url" is a string, and the URL is not matched against URL_REGEX here; a
    /// URL with scale 1.25 yields the URL, a space and "1.25".
    /// </summary>
    public override byte[] CreateProjectData(IDictionary<string, object> configuration)
    {
      object url;
      if(!configuration.TryGetValue("url", out url) || !(url is string)) return null;
      object scaleObject;
      // A missing scale becomes 1.0, which is the "off" choice.
      if(!configuration.TryGetValue("scale", out scaleObject))
      {
        scaleObject = 1.0;
      }
      double scale;
      // The scale is parsed from its text form (with a decimal point), so it may arrive as a double
      // or a string. Text that cannot be parsed also gives 1.0.
      if(!Double.TryParse(Convert.ToString(scaleObject, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
      {
        // NumberStyles.Float allows no group separators, so "1,5" fails and falls back to 1.0,
        // while "1.5" or the double 1.5 both give 1.5.
        scale = 1.0;
      }

      // Written with a decimal point, as BrowserQuadContent reads it.
      return Encoding.UTF8.GetBytes((string)url + " " + scale.ToString(CultureInfo.InvariantCulture));
    }
  }
}
