/*
 * Describes a plugin whose instances are stations, each showing one to three values, and turns a
 * configuration back into a UTF-8 XML project payload. The constructor builds m_parameterInfo with
 * the station factory and each station's caption, icon and type. It then adds, for each of the
 * VALUE_COUNT slots, a title, a data object, a number format, and either a unit or on/off texts
 * depending on that format. CreateProjectData walks the "station" list and writes only as many
 * value slots as the station's type gives, so the type value decides both which descriptors apply
 * and how many value elements are written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
    /// <summary>
    /// Virtual Fields Plugin
    /// </summary>
    public class Parameters_1_2 : AbstractParameters
    {
        /// <summary>
        /// Plugin ID
        /// </summary>
        private const string PLUGIN_ID = "1-2";
        
        /// <summary>
        /// Value count
        /// </summary>
        private const int VALUE_COUNT = 3;

        /// <summary>
        /// Image prefix
        /// </summary>
        private const string IMAGE_PREFIX = "1-2_";
        
        /// <summary>
        /// Image XAML suffix
        /// </summary>
        private const string IMAGE_XAML_SUFFIX = ".xaml";
        
        /// <summary>
        /// Image PNG suffix
        /// </summary>
        private const string IMAGE_PNG_SUFFIX = ".png";
        
        /// <summary>
        /// Parameter information of the plugin
        /// </summary>
        private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();
        
        /// <summary>
        /// Create instance of Parameters
        /// </summary>
        public Parameters_1_2()
        {
            // Factory entry allowing one to 100 station instances; every descriptor below with
            // "instance" = "station" is filled per station.
            IDictionary<string, object> station = new Dictionary<string, object>();
            station["key"] = "station";
            station["name"] = "station.management";
            station["type"] = FACTORY_PARAMETER_TYPE;
            station["min"] = 1;
            station["max"] = 100;
            m_parameterInfo.Add(station);
            IDictionary<string, object> caption = new Dictionary<string, object>();
            caption["key"] = "caption";
            caption["instance"] = "station";
            caption["primary"] = true;
            caption["name"] = "station.name";
            caption["type"] = INLINE_TEXT_PARAMETER_TYPE;
            caption["min"] = 1;
            caption["max"] = 255;
            m_parameterInfo.Add(caption);
            IDictionary<string, object> icon = new Dictionary<string, object>();
            icon["key"] = "icon";
            icon["instance"] = "station";
            icon["name"] = "station.icon";
            icon["type"] = LIST_PARAMETER_TYPE;
            IList<IDictionary<string, object>> icons = new List<IDictionary<string, object>>();
            // IMAGES is a static field, so it is initialised before any instance constructor runs,
            // even though it is declared at the end of the class. Example: "temp" gives the list
            // icon "1-2_temp.png", while CreateProjectData later builds "1-2_temp.xaml" from the
            // same stored value.
            foreach (string image in IMAGES)
            {
                IDictionary<string, object> imageEntry = new Dictionary<string, object>();
                imageEntry["value"] = image;
                imageEntry["name"] = "station.icon." + image;
                imageEntry["icon"] = IMAGE_PREFIX + image + IMAGE_PNG_SUFFIX;
                icons.Add(imageEntry);
            }
            icon[LIST_PARAMETER_TYPE] = icons;
            m_parameterInfo.Add(icon);
            IDictionary<string, object> type = new Dictionary<string, object>();
            type["key"] = "type";
            type["instance"] = "station";
            type["name"] = "station.type";
            type["type"] = LIST_PARAMETER_TYPE;
            IList<IDictionary<string, object>> types = new List<IDictionary<string, object>>();
            IDictionary<string, object> single = new Dictionary<string, object>();
            // The type values are the ints 1, 2 and 3, the number of value slots a station uses;
            // VALUE_COUNT is 3 to match the largest.
            single["value"] = 1;
            single["name"] = "station.type.single";
            types.Add(single);
            IDictionary<string, object> dual = new Dictionary<string, object>();
            dual["value"] = 2;
            dual["name"] = "station.type.double";
            types.Add(dual);
            IDictionary<string, object> ternary = new Dictionary<string, object>();
            ternary["value"] = 3;
            ternary["name"] = "station.type.ternary";
            types.Add(ternary);
            type[LIST_PARAMETER_TYPE] = types;
            m_parameterInfo.Add(type);
            // Each slot gets keys with its index appended, e.g. "title1", "data1" and "format1".
            // The gt condition against optionref = index matches CreateProjectData, which reads
            // slots 0 to type-1: type 2 covers slots 0 and 1, because 2 > 0 and 2 > 1, but not
            // slot 2.
            for(int index = 0; index < VALUE_COUNT; index++)
            {
                IDictionary<string, object> title = new Dictionary<string, object>();
                title["key"] = "title" + index;
                title["option"] = "type";
                title["optionfun"] = "gt"; // Greater Than
                title["optionref"] = index;
                title["instance"] = "station";
                title["name"] = "station.title" + index;
                title["type"] = INLINE_TEXT_PARAMETER_TYPE;
                title["min"] = 1;
                title["max"] = 255;
                m_parameterInfo.Add(title);
                IDictionary<string, object> data = new Dictionary<string, object>();
                data["key"] = "data" + index;
                data["option"] = "type";
                data["optionfun"] = "gt"; // Greater Than
                data["optionref"] = index;
                data["instance"] = "station";
                data["name"] = "station.data" + index;
                data["type"] = OUTPUT_PARAMETER_TYPE;
                m_parameterInfo.Add(data);
                IDictionary<string, object> format = new Dictionary<string, object>();
                format["key"] = "format" + index;
                format["option"] = "type";
                format["optionfun"] = "gt"; // Greater Than
                format["optionref"] = index;
                format["instance"] = "station";
                format["name"] = "station.format" + index;
                format["type"] = LIST_PARAMETER_TYPE;
                IList<IDictionary<string, object>> formats = new List<IDictionary<string, object>>();
                // The format values are strings written unchanged into the format attribute.
                // "BOOLEAN" is the only one CreateProjectData checks, and it switches the unit
                // text to the on/off texts.
                IDictionary<string, object> zero = new Dictionary<string, object>();
                zero["value"] = "0";
                zero["name"] = "station.format.0";
                formats.Add(zero);
                IDictionary<string, object> onedp = new Dictionary<string, object>();
                onedp["value"] = "0.0";
                onedp["name"] = "station.format.0.0";
                formats.Add(onedp);
                IDictionary<string, object> twodp = new Dictionary<string, object>();
                twodp["value"] = "0.00";
                twodp["name"] = "station.format.0.00";
                formats.Add(twodp);
                IDictionary<string, object> threedp = new Dictionary<string, object>();
                threedp["value"] = "0.000";
                threedp["name"] = "station.format.0.000";
                formats.Add(threedp);
                IDictionary<string, object> boolean = new Dictionary<string, object>();
                boolean["value"] = "BOOLEAN";
                boolean["name"] = "station.format.boolean";
                formats.Add(boolean);
                format[LIST_PARAMETER_TYPE] = formats;
                m_parameterInfo.Add(format);
                // unit and the two texts are conditioned on this slot's own format key, so the
                // unit belongs to numeric formats and the texts to BOOLEAN. All three allow at
                // most nine characters, and only the texts require at least one.
                IDictionary<string, object> unit = new Dictionary<string, object>();
                unit["key"] = "unit" + index;
                unit["option"] = "format" + index;
                unit["optionfun"] = "neq"; // Not Equals
                unit["optionref"] = "BOOLEAN";
                unit["instance"] = "station";
                unit["name"] = "station.unit" + index;
                unit["type"] = INLINE_TEXT_PARAMETER_TYPE;
                unit["max"] = 9;
                m_parameterInfo.Add(unit);
                IDictionary<string, object> onText = new Dictionary<string, object>();
                onText["key"] = "text.on" + index;
                onText["option"] = "format" + index;
                onText["optionfun"] = "eq"; // Equals
                onText["optionref"] = "BOOLEAN";
                onText["instance"] = "station";
                onText["name"] = "station.text.on" + index;
                onText["type"] = INLINE_TEXT_PARAMETER_TYPE;
                onText["min"] = 1;
                onText["max"] = 9;
                m_parameterInfo.Add(onText);
                IDictionary<string, object> offText = new Dictionary<string, object>();
                offText["key"] = "text.off" + index;
                offText["option"] = "format" + index;
                offText["optionfun"] = "eq"; // Equals
                offText["optionref"] = "BOOLEAN";
                offText["instance"] = "station";
                offText["name"] = "station.text.off" + index;
                offText["type"] = INLINE_TEXT_PARAMETER_TYPE;
                offText["min"] = 1;
                offText["max"] = 9;
                m_parameterInfo.Add(offText);
            }
        }

        /// <summary>
        /// Get ID of the plugin
        /// </summary>
        /// <returns>ID of the plugin</returns>
        public override string GetPluginID()
        {
            return PLUGIN_ID;
        }

        /// <summary>
        /// Get collection of parameter information
        /// </summary>
        /// <returns>collection of parameter information</returns>
        public override IList<IDictionary<string, object>> GetParameterInfo()
        {
            // Returns the list the constructor built rather than a copy, so all callers share one
            // list.
            return m_parameterInfo;
        }

        /// <summary>
        /// Create project.dat
        /// </summary>
        /// <param name="configuration">configured values</param>
        /// <returns>calculated project.dat</returns>
        public override byte[] CreateProjectData(IDictionary<string, object> configuration)
        {
            // Unlike the mail plugin, this root carries no attributes. A missing or
            // non-List<Object> "station" entry yields null.
            XElement module = new XElement("project");
            object stations;
            if (configuration.TryGetValue("station", out stations) == false || (stations is List<Object>) == false)
            {
                return null;
            }
            // Each element must be an IDictionary<string, object>; otherwise the foreach cast
            // throws InvalidCastException outside the per-station catch.
            foreach (IDictionary<string, object> station in (List<Object>)stations)
            {
                try
                {
                    // station["icon"] is joined in as text; a missing key is caught below and
                    // skips the station.
                    string icon = IMAGE_PREFIX + station["icon"] + IMAGE_XAML_SUFFIX;
                    XElement element = new XElement("station_item",
                        new XAttribute("caption", station["caption"]),
                        new XAttribute("icon", icon));
                    // The configured type must be a boxed long: unboxing a boxed int or a string
                    // here throws InvalidCastException, which the KeyNotFoundException handler
                    // does not catch. The resulting count limits the slot loop.
                    int count = (int) ((long) station["type"]);
                    for(int index = 0; index < count; index++)
                    {
                        // Any missing key for a used slot skips the whole station, including slots
                        // already built, because element is added to module only after the loop.
                        String format = station["format" + index].ToString();
                        string unit;
                        if (format.Equals("BOOLEAN"))
                        {
                            // Example: format "BOOLEAN" with on text "on" and off text "off" gives
                            // the unit "on/off".
                            unit = station["text.on" + index].ToString() + "/" + station["text.off" + index].ToString();
                        }
                        else
                        {
                            // A unit that is present but null becomes an empty string; an absent
                            // unit key still skips the station.
                            object dataUnit = station["unit" + index];
                            unit = dataUnit != null ? dataUnit.ToString() : "";
                        }
                        // The text of the data object is passed to PluginManager.GetKObject and
                        // the result is written as the dpt attribute, in the same way as the mail
                        // plugin's data field.
                        element.Add(new XElement("value",
                            new XAttribute("title", station["title" + index]),
                            new XAttribute("format", format),
                            new XAttribute("unit", unit),
                            new XAttribute("dpt", PluginManager.GetKObject(
                                station["data" + index].ToString()))));
                    }
                    module.Add(element);
                }
                catch (KeyNotFoundException)
                {
                    continue;
                }
            }
            // Written without indentation or an XML declaration and encoded as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(module.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Available Virtual Field Images
        /// </summary>
        private static string[] IMAGES =
        { 
            "alarm",
            "blitz",
            "cd",
            "daemerung",
            "dvd",
            "fenster",
            "flamme",
            "foto",
            "fuellstand",
            "gas",
            "gluehbirne",
            "grenzwert",
            "hausgaraete",
            "helligkeit",
            "kaelte",
            "kalender",
            "kamera",
            "lueftung",
            "manometer",
            "musik",
            "neutral",
            "oel",
            "regen",
            "solarthermie",
            "steckdose",
            "strom",
            "temp",
            "tor",
            "tuer_holz",
            "tuer_terrasse",
            "tv",
            "uhr",
            "ventil",
            "waerme",
            "wasser",
            "wasserhahn",
            "wind",
            "zaehler",
            "zeiger"
        };
    }
}
