/*
 * Describes this plugin's configurable settings as a list of dictionaries, and converts
 * configurations to and from compact UTF-8 XML byte payloads. The constructor builds the parameter
 * descriptions once, and GetParameterInfo hands out that same list. CreateProjectData writes the
 * chosen setting values, plus fixed server and portal URLs, as attributes of a single "project"
 * element. CreateUserData writes five station fields into a "config" child element, and Parse
 * reads the attributes of every "config" child back into one flat dictionary of strings.
 */
using ENetClient.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
    public class Parameters_1_3 : AbstractParameters
    {
        /// <summary>
        /// Identifier returned unchanged by GetPluginID.
        /// </summary>
        private const string PLUGIN_ID = "1-3";

        /// <summary>
        /// Written verbatim as the server attribute of every payload from CreateProjectData; no
        /// parameter lets the user change it.
        /// </summary>
        private const string SERVER = "http://homeserver.vendor.example/dienste/wetter.xml";

        /// <summary>
        /// Written verbatim as the portalUrl attribute of every project payload.
        /// </summary>
        private const string PORTAL_URL = "http://homeserver.vendor.example";

        /// <summary>
        /// Ordered parameter descriptions. Each entry holds "key" (the configuration key that
        /// CreateProjectData later reads), "name", "type", and extras that depend on the type. The
        /// list is filled once in the constructor and returned by reference, so a caller that edits
        /// it changes what later callers see.
        /// </summary>
        private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

        public Parameters_1_3() : base()
        {
            // The min 8 and max 255 bounds are stored as ints; this class never checks them
            // itself. The value entered under "password" is written to the portalID attribute in
            // CreateProjectData.
            IDictionary<string, object> passwordParameter = new Dictionary<string, object>();
            passwordParameter.Add("key", "password");
            passwordParameter.Add("name", "service.password");
            passwordParameter.Add("type", INLINE_PASSWORD_PARAMETER_TYPE);
            passwordParameter.Add("min", 8);
            passwordParameter.Add("max", 255);
            m_parameterInfo.Add(passwordParameter);

            // A display-only label carrying the "{enet.serial}" text; CreateProjectData writes no
            // attribute for it.
            IDictionary<string, object> serialParameter = new Dictionary<string, object>();
            serialParameter.Add("key", "serial");
            serialParameter.Add("name", "service.serial");
            serialParameter.Add("type", LABEL_PARAMETER_TYPE);
            serialParameter.Add("text", "{enet.serial}");
            m_parameterInfo.Add(serialParameter);

            // Option values are minutes stored as strings, so "30" is half an hour and "1440" is
            // 24 × 60 for a day. "0" is the off choice.
            IDictionary<string, object> intervalParameter = new Dictionary<string, object>();
            intervalParameter.Add("key", "interval");
            intervalParameter.Add("name", "service.interval");
            intervalParameter.Add("type", LIST_PARAMETER_TYPE);
            IList<IDictionary<string, object>> intervalParameterValues = new List<IDictionary<string, object>>();
            IDictionary<string, object> intervalOption1 = new Dictionary<string, object>();
            intervalOption1.Add("value", "0");
            intervalOption1.Add("name", "service.interval.off");
            intervalParameterValues.Add(intervalOption1);
            IDictionary<string, object> intervalOption2 = new Dictionary<string, object>();
            intervalOption2.Add("value", "30");
            intervalOption2.Add("name", "service.interval.30min");
            intervalParameterValues.Add(intervalOption2);
            IDictionary<string, object> intervalOption3 = new Dictionary<string, object>();
            intervalOption3.Add("value", "60");
            intervalOption3.Add("name", "service.interval.1h");
            intervalParameterValues.Add(intervalOption3);
            IDictionary<string, object> intervalOption4 = new Dictionary<string, object>();
            intervalOption4.Add("value", "120");
            intervalOption4.Add("name", "service.interval.2h");
            intervalParameterValues.Add(intervalOption4);
            IDictionary<string, object> intervalOption5 = new Dictionary<string, object>();
            intervalOption5.Add("value", "360");
            intervalOption5.Add("name", "service.interval.6h");
            intervalParameterValues.Add(intervalOption5);
            IDictionary<string, object> intervalOption6 = new Dictionary<string, object>();
            intervalOption6.Add("value", "720");
            intervalOption6.Add("name", "service.interval.12h");
            intervalParameterValues.Add(intervalOption6);
            IDictionary<string, object> intervalOption7 = new Dictionary<string, object>();
            intervalOption7.Add("value", "1440");
            intervalOption7.Add("name", "service.interval.24h");
            intervalParameterValues.Add(intervalOption7);
            // The options list is stored under a key equal to the value of LIST_PARAMETER_TYPE.
            // The same convention is used for every list parameter below.
            intervalParameter.Add(LIST_PARAMETER_TYPE, intervalParameterValues);
            m_parameterInfo.Add(intervalParameter);

            // The stored option values are the display strings themselves, such as "°C". Whichever
            // one is chosen is copied as-is into the temperatureUnit attribute.
            IDictionary<string, object> temperatureUnitParameter = new Dictionary<string, object>();
            temperatureUnitParameter.Add("key", "temperatureUnit");
            temperatureUnitParameter.Add("name", "temperature.unit");
            temperatureUnitParameter.Add("type", LIST_PARAMETER_TYPE);
            IList<IDictionary<string, object>> temperatureUnitParameterValues = new List<IDictionary<string, object>>();
            IDictionary<string, object> temperatureUnitOption1 = new Dictionary<string, object>();
            temperatureUnitOption1.Add("value", "°C");
            temperatureUnitOption1.Add("name", "temperature.unit.c");
            temperatureUnitParameterValues.Add(temperatureUnitOption1);
            IDictionary<string, object> temperatureUnitOption2 = new Dictionary<string, object>();
            temperatureUnitOption2.Add("value", "°F");
            temperatureUnitOption2.Add("name", "temperature.unit.f");
            temperatureUnitParameterValues.Add(temperatureUnitOption2);
            temperatureUnitParameter.Add(LIST_PARAMETER_TYPE, temperatureUnitParameterValues);
            m_parameterInfo.Add(temperatureUnitParameter);

            // Five unit strings are offered; the selected one passes unchanged into the
            // windSpeedUnit attribute.
            IDictionary<string, object> windSpeedUnitParameter = new Dictionary<string, object>();
            windSpeedUnitParameter.Add("key", "windSpeedUnit");
            windSpeedUnitParameter.Add("name", "windspeed.unit");
            windSpeedUnitParameter.Add("type", LIST_PARAMETER_TYPE);
            IList<IDictionary<string, object>> windSpeedUnitParameterValues = new List<IDictionary<string, object>>();
            IDictionary<string, object> windSpeedUnitOption1 = new Dictionary<string, object>();
            windSpeedUnitOption1.Add("value", "km/h");
            windSpeedUnitOption1.Add("name", "windspeed.unit.kmh");
            windSpeedUnitParameterValues.Add(windSpeedUnitOption1);
            IDictionary<string, object> windSpeedUnitOption2 = new Dictionary<string, object>();
            windSpeedUnitOption2.Add("value", "mph");
            windSpeedUnitOption2.Add("name", "windspeed.unit.mph");
            windSpeedUnitParameterValues.Add(windSpeedUnitOption2);
            IDictionary<string, object> windSpeedUnitOption3 = new Dictionary<string, object>();
            windSpeedUnitOption3.Add("value", "Bft");
            windSpeedUnitOption3.Add("name", "windspeed.unit.bft");
            windSpeedUnitParameterValues.Add(windSpeedUnitOption3);
            IDictionary<string, object> windSpeedUnitOption4 = new Dictionary<string, object>();
            windSpeedUnitOption4.Add("value", "m/s");
            windSpeedUnitOption4.Add("name", "windspeed.unit.ms");
            windSpeedUnitParameterValues.Add(windSpeedUnitOption4);
            IDictionary<string, object> windSpeedUnitOption5 = new Dictionary<string, object>();
            windSpeedUnitOption5.Add("value", "kn");
            windSpeedUnitOption5.Add("name", "windspeed.unit.kn");
            windSpeedUnitParameterValues.Add(windSpeedUnitOption5);
            windSpeedUnitParameter.Add(LIST_PARAMETER_TYPE, windSpeedUnitParameterValues);
            m_parameterInfo.Add(windSpeedUnitParameter);

            // "s1" or "s2" is stored and later written as the iconSet attribute, with no
            // translation.
            IDictionary<string, object> iconSetParameter = new Dictionary<string, object>();
            iconSetParameter.Add("key", "iconSet");
            iconSetParameter.Add("name", "icon.set");
            iconSetParameter.Add("type", LIST_PARAMETER_TYPE);
            IList<IDictionary<string, object>> iconSetParameterValues = new List<IDictionary<string, object>>();
            IDictionary<string, object> iconSetOption1 = new Dictionary<string, object>();
            iconSetOption1.Add("value", "s1");
            iconSetOption1.Add("name", "icon.set.monochrome");
            iconSetParameterValues.Add(iconSetOption1);
            IDictionary<string, object> iconSetOption2 = new Dictionary<string, object>();
            iconSetOption2.Add("value", "s2");
            iconSetOption2.Add("name", "icon.set.chromatic");
            iconSetParameterValues.Add(iconSetOption2);
            iconSetParameter.Add(LIST_PARAMETER_TYPE, iconSetParameterValues);
            m_parameterInfo.Add(iconSetParameter);
        }

        public override string GetPluginID()
        {
            return PLUGIN_ID;
        }

        public override IList<IDictionary<string, object>> GetParameterInfo()
        {
            // Returns the live list built by the constructor, not a copy.
            return m_parameterInfo;
        }

        /// <summary>
        /// The configuration must contain password, interval, temperatureUnit, windSpeedUnit and
        /// iconSet. A missing key makes the indexer throw KeyNotFoundException, and nothing here
        /// catches it.
        /// </summary>
        public override byte[] CreateProjectData(IDictionary<string, object> configuration)
        {
            XElement root = new XElement("project",
                new XAttribute("server", SERVER),
                new XAttribute("portalUrl", PORTAL_URL),
                new XAttribute("portalID", configuration["password"]),
                new XAttribute("interval", configuration["interval"]),
                new XAttribute("temperatureUnit", configuration["temperatureUnit"]),
                new XAttribute("windSpeedUnit", configuration["windSpeedUnit"]),
                new XAttribute("iconSet", configuration["iconSet"])
            );
            // DisableFormatting produces one line with no indentation, for example a single
            // self-closing project element carrying seven attributes.
            return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Builds a flat dictionary from every attribute of every "config" child of the root. All
        /// values come back as strings.
        /// </summary>
        public override IDictionary<string, object> Parse(byte[] data)
        {
            // Map-based parameter data
            IDictionary<string, object> userData = new Dictionary<string, object>();

            // Load user data
            XElement userDataDoc;
            try
            {
                userDataDoc = XElement.Load(XmlReader.Create(new MemoryStream(data)));
                foreach (XElement xmlConfig in userDataDoc.Elements("config"))
                {
                    foreach (XAttribute xmlAttribute in xmlConfig.Attributes())
                    {
                        // Assigning by indexer instead of calling Add means a repeated attribute
                        // name, across several config elements, keeps the last value seen rather
                        // than throwing.
                        userData[xmlAttribute.Name.LocalName] = xmlAttribute.Value;
                    }
                }
                // An XML document with no config attributes yields null. One example is a payload
                // from CreateProjectData, whose root has no config child.
                if (userData.Count == 0)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                // Loading or reading errors are logged, then execution continues to the return
                // below. If loading itself failed, nothing has been added, so an empty dictionary
                // is returned rather than null.
                LOG.LogWarning("Can't parse configuration data: " + e);
            }
            return userData;
        }

        /// <summary>
        /// Stores the station selection under a "project" root. Parse reads this layout back: the
        /// five keys return as string values.
        /// </summary>
        public override byte[] CreateUserData(IDictionary<string, object> configuration)
        {
            // Create an XML document containing the configured station data
            XElement root = new XElement("project");
            try
            {
                // Needs all five keys: country, country_id, city_code, station, station_id. A
                // missing key throws inside the try block.
                root.Add(new XElement("config",
                    new XAttribute("country", configuration["country"]),
                    new XAttribute("country_id", configuration["country_id"]),
                    new XAttribute("city_code", configuration["city_code"]),
                    new XAttribute("station", configuration["station"]),
                    new XAttribute("station_id", configuration["station_id"])
                ));
            }
            catch (Exception)
            {
                // Any failure while building the element yields null instead of a byte array, so
                // callers must handle a null result.
                return null;
            }
            // Same compact UTF-8 encoding as CreateProjectData. Passing this output to Parse
            // returns a dictionary with exactly the five station keys.
            return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
        }

        public override bool CanConfigure()
        {
            // Returns true unconditionally; no configuration state is inspected.
            return true;
        }

        /// <summary>
        /// Static logger used only by Parse to report data it could not parse.
        /// </summary>
        private static Logger LOG = LoggerFactory.GetLogger("plugin.builtin.1_3");
    }
}
