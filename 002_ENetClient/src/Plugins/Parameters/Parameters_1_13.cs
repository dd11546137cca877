/*
 * Describes the parameters for plug-in "1-13" as a list of feed channels and turns a filled-in
 * configuration into compact XML project data. The constructor builds a factory entry "channel"
 * and four entries that refer to it through "instance". CreateProjectData reads back a "channel"
 * list whose items carry those four keys and writes one channel element per complete item.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Parameters 1.13.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameters 1.13.
  /// </summary>
  public class Parameters_1_13 : AbstractParameters
  {
    private const string PLUGIN_ID = "1-13";

    /// <summary>
    /// Built once in the constructor and returned by reference from GetParameterInfo, so a caller
    /// that edits it changes what later callers see.
    /// </summary>
    private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

    public Parameters_1_13()
    {
      // The factory entry carries "min" 1 and "max" 100; each of the four entries below names it
      // by key in its "instance" value, and only the title entry is marked "primary".
      IDictionary<string, object> feed = new Dictionary<string, object>();
      feed["key"] = "channel";
      feed["name"] = "feed.management";
      feed["type"] = FACTORY_PARAMETER_TYPE;
      feed["min"] = 1;
      feed["max"] = 100;
      m_parameterInfo.Add(feed);

      IDictionary<string, object> title = new Dictionary<string, object>();
      title["key"] = "title";
      title["instance"] = "channel";
      title["primary"] = true;
      title["name"] = "feed.name";
      title["type"] = INLINE_TEXT_PARAMETER_TYPE;
      title["min"] = 0;
      title["max"] = 255;
      m_parameterInfo.Add(title);

      // The URL entry has a "max" but no "min", and it carries URL_REGEX as its pattern.
      IDictionary<string, object> url = new Dictionary<string, object>();
      url["key"] = "url";
      url["instance"] = "channel";
      url["name"] = "feed.url";
      url["type"] = INLINE_TEXT_PARAMETER_TYPE;
      url["max"] = 255;
      url["regex"] = URL_REGEX;
      m_parameterInfo.Add(url);

      // A list entry stores its choices under the key "list" (LIST_PARAMETER_TYPE), each with a
      // stored "value" and a display "name"; here the values are XAML file names.
      IDictionary<string, object> icon = new Dictionary<string, object>();
      icon["key"] = "icon";
      icon["instance"] = "channel";
      icon["name"] = "feed.category";
      icon["type"] = LIST_PARAMETER_TYPE;
      IList<IDictionary<string, object>> iconList = new List<IDictionary<string, object>>();
      IDictionary<string, object> iconSport = new Dictionary<string, object>();
      iconSport["value"] = "1-13_feed_sport.xaml";
      iconSport["name"] = "feed.category.sport";
      iconList.Add(iconSport);
      IDictionary<string, object> iconNews = new Dictionary<string, object>();
      iconNews["value"] = "1-13_feed_news.xaml";
      iconNews["name"] = "feed.category.news";
      iconList.Add(iconNews);
      IDictionary<string, object> iconComputer = new Dictionary<string, object>();
      iconComputer["value"] = "1-13_feed_computer.xaml";
      iconComputer["name"] = "feed.category.computer";
      iconList.Add(iconComputer);
      IDictionary<string, object> iconMusic = new Dictionary<string, object>();
      iconMusic["value"] = "1-13_feed_music.xaml";
      iconMusic["name"] = "feed.category.music";
      iconList.Add(iconMusic);
      icon[LIST_PARAMETER_TYPE] = iconList;
      m_parameterInfo.Add(icon);

      // The interval choices are stored as strings, not numbers, with "0" named off;
      // CreateProjectData writes whichever value comes back into the interval attribute as given.
      IDictionary<string, object> interval = new Dictionary<string, object>();
      interval["key"] = "interval";
      interval["instance"] = "channel";
      interval["name"] = "feed.interval";
      interval["type"] = LIST_PARAMETER_TYPE;
      IList<IDictionary<string, object>> intervalList = new List<IDictionary<string, object>>();
      IDictionary<string, object> intervalOff = new Dictionary<string, object>();
      intervalOff["value"] = "0";
      intervalOff["name"] = "feed.interval.off";
      intervalList.Add(intervalOff);
      IDictionary<string, object> interval5min = new Dictionary<string, object>();
      interval5min["value"] = "5";
      interval5min["name"] = "feed.interval.5min";
      intervalList.Add(interval5min);
      IDictionary<string, object> interval15min = new Dictionary<string, object>();
      interval15min["value"] = "15";
      interval15min["name"] = "feed.interval.15min";
      intervalList.Add(interval15min);
      IDictionary<string, object> interval30min = new Dictionary<string, object>();
      interval30min["value"] = "30";
      interval30min["name"] = "feed.interval.30min";
      intervalList.Add(interval30min);
      IDictionary<string, object> interval1h = new Dictionary<string, object>();
      interval1h["value"] = "60";
      interval1h["name"] = "feed.interval.1h";
      intervalList.Add(interval1h);
      interval[LIST_PARAMETER_TYPE] = intervalList;
      m_parameterInfo.Add(interval);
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
    /// Returns null unless "channel" holds a List&lt;object&gt;; each item in it is treated as a
    /// dictionary.
    /// </summary>
    public override byte[] CreateProjectData(IDictionary<string, object> configuration)
    {
      XElement configurationNode = new XElement("project");

      object data;
      if(!configuration.TryGetValue("channel", out data) || !(data is List<object>)) return null;

      // Ids count only the channels actually written, so they stay consecutive from 1: with three
      // items where the second lacks "url", the output has ids 1 and 2.
      int infotickerID = 1;

      foreach(IDictionary<string, object> item in ((List<object>)data))
      {
        // A missing key throws KeyNotFoundException before the element is added, so an incomplete
        // item is dropped whole and the id is not advanced.
        try
        {
          configurationNode.Add(new XElement("channel", new object[] {
            new XAttribute("id", infotickerID),
            new XAttribute("interval", item["interval"]),
            new XAttribute("url", item["url"]),
            new XAttribute("title", item["title"]),
            new XAttribute("icon", item["icon"])
          }));

          infotickerID += 1;
        }
        catch(KeyNotFoundException) {}
      }

      // An empty list yields only an empty project element; the XML is written on one line without
      // indentation and encoded as UTF-8.
      return Encoding.UTF8.GetBytes(configurationNode.ToString(SaveOptions.DisableFormatting));
    }
  }
}
