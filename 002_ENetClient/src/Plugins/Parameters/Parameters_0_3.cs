/*
 * Describes the settings of a chart with up to two value axes and one to three lines, and turns a
 * filled-in configuration into an XML project. The constructor builds the description list once: a
 * top-level axis count, five entries per axis, a line factory and the entries of each line.
 * CreateProjectData reads the global axis settings and writes a chart element with one scale per
 * configured axis and a fixed reload block. It then adds one line element per configured line,
 * whose archive ids are chained through PluginManager.GetArchive. The key axis appears at two
 * levels: once at the top for the count, and once inside each line item for the chosen axis.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
	public class Parameters_0_3 : AbstractParameters
	{
        const string PLUGIN_ID = "0-3";

        /// <summary>
        /// Drives the count options, the per-axis loop and the line axis options alike, so raising
        /// it adds entries in all three places.
        /// </summary>
        const int AXIS_COUNT = 2;

        /// <summary>
        /// Filled once by the constructor and handed out as the same list, not a copy, by
        /// GetParameterInfo.
        /// </summary>
        IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

        public Parameters_0_3()
        {
            // Has no instance key, so its value sits directly in the configuration, and
            // CreateProjectData reads it as configuration["axis"]. Each line's own axis key lives
            // in the line item instead.
            IDictionary<string, object> lineAxisCount = new Dictionary<string, object>();
            lineAxisCount.Add("key", "axis");
            lineAxisCount.Add("name", "axis.count");
            lineAxisCount.Add("type", LIST_PARAMETER_TYPE);

            IList<IDictionary<string, object>> countList = new List<IDictionary<string, object>>();

            // The values are the ints 1 to AXIS_COUNT, named axis.count1 and axis.count2.
            for (int c = 1; c <= AXIS_COUNT; c++)
            {
                IDictionary<string, object> countItem = new Dictionary<string, object>();
                countItem.Add("value", c);
                countItem.Add("name", "axis.count" + c);
                countList.Add(countItem);
            }

            lineAxisCount.Add(LIST_PARAMETER_TYPE, countList);
            m_parameterInfo.Add(lineAxisCount);

            // Axis settings use zero-based suffixes (prec0, unit1 and so on). optionfun "gt" with
            // optionref axisIndex shows them only while the axis count is greater than the index, so
            // axis 1 is hidden when the count is 1.
            for (int axisIndex = 0; axisIndex < AXIS_COUNT; axisIndex++)
            {
                IDictionary<string, object> axisPrecision = new Dictionary<string, object>();
                axisPrecision.Add("key", "prec" + axisIndex);
                axisPrecision.Add("option", "axis");
                axisPrecision.Add("optionfun", "gt");
                axisPrecision.Add("optionref", axisIndex);
                axisPrecision.Add("name", "axis.precision" + axisIndex);
                axisPrecision.Add("type", LIST_PARAMETER_TYPE);

                IList<IDictionary<string, object>> precisionList = new List<IDictionary<string, object>>();

                // Four precision choices, with values 0 to 3.
                for (int d = 0; d < 4; d++)
                {
                    IDictionary<string, object> precisionItem = new Dictionary<string, object>();
                    precisionItem.Add("value", d);
                    precisionItem.Add("name", "axis.precision." + d);
                    precisionList.Add(precisionItem);
                }

                axisPrecision.Add(LIST_PARAMETER_TYPE, precisionList);
                m_parameterInfo.Add(axisPrecision);

                IDictionary<string, object> axisUnit = new Dictionary<string, object>();
                axisUnit.Add("key", "unit" + axisIndex);
                axisUnit.Add("option", "axis");
                axisUnit.Add("optionfun", "gt");
                axisUnit.Add("optionref", axisIndex);
                axisUnit.Add("name", "axis.unit" + axisIndex);
                axisUnit.Add("type", INLINE_TEXT_PARAMETER_TYPE);
                axisUnit.Add("min", 1);
                axisUnit.Add("max", 2);
                m_parameterInfo.Add(axisUnit);

                IDictionary<string, object> axisRange = new Dictionary<string, object>();
                axisRange.Add("key", "range" + axisIndex);
                axisRange.Add("option", "axis");
                axisRange.Add("optionfun", "gt");
                axisRange.Add("optionref", axisIndex);
                axisRange.Add("name", "axis.range" + axisIndex);
                // A check box per axis. The min and max entries below name it as their option, and
                // CreateProjectData writes min and max only when this value parses as true.
                axisRange.Add("type", CHECK_PARAMETER_TYPE);
                axisRange.Add("text", "axis.range" + axisIndex + ".text");
                m_parameterInfo.Add(axisRange);

                IDictionary<string, object> axisMin = new Dictionary<string, object>();
                axisMin.Add("key", "min" + axisIndex);
                axisMin.Add("option", "range" + axisIndex);
                axisMin.Add("name", "axis.minimum" + axisIndex);
                axisMin.Add("type", INLINE_INT_PARAMETER_TYPE);
                m_parameterInfo.Add(axisMin);

                IDictionary<string, object> axisMax = new Dictionary<string, object>();
                axisMax.Add("key", "max" + axisIndex);
                axisMax.Add("option", "range" + axisIndex);
                axisMax.Add("name", "axis.maximum" + axisIndex);
                axisMax.Add("type", INLINE_INT_PARAMETER_TYPE);
                m_parameterInfo.Add(axisMax);
            }

            // Factory entry for lines, with limits 1 and 3. The line entries below refer to it by
            // instance = line, and CreateProjectData reads the configured lines as a list under
            // the same key.
            IDictionary<string, object> lineInstanceSet = new Dictionary<string, object>();

            lineInstanceSet.Add("key", "line");
            lineInstanceSet.Add("name", "line.management");
            lineInstanceSet.Add("type", FACTORY_PARAMETER_TYPE);
            lineInstanceSet.Add("min", 1);
            lineInstanceSet.Add("max", 3);
            m_parameterInfo.Add(lineInstanceSet);

            IDictionary<string, object> lineLabel = new Dictionary<string, object>();
            lineLabel.Add("key", "title");
            lineLabel.Add("instance", "line");
            lineLabel.Add("primary", true);
            lineLabel.Add("name", "line.name");
            lineLabel.Add("type", INLINE_TEXT_PARAMETER_TYPE);
            lineLabel.Add("min", 1);
            lineLabel.Add("max", 64);
            m_parameterInfo.Add(lineLabel);

            IDictionary<string, object> lineCalcSelection = new Dictionary<string, object>();
            lineCalcSelection.Add("key", "calc");
            lineCalcSelection.Add("instance", "line");
            lineCalcSelection.Add("name", "line.calculation");
            lineCalcSelection.Add("type", LIST_PARAMETER_TYPE);

            IList<IDictionary<string, object>> calcList = new List<IDictionary<string, object>>();

            IDictionary<string, object> calcMin = new Dictionary<string, object>();
            // Calculation values are the ints 1 to 3, while the color values below are the strings
            // "1" to "3"; both end up as attribute text in the line element.
            calcMin.Add("value", 1);
            calcMin.Add("name", "line.calculation.minimum");
            calcList.Add(calcMin);

            IDictionary<string, object> calcAverage = new Dictionary<string, object>();
            calcAverage.Add("value", 2);
            calcAverage.Add("name", "line.calculation.average");
            calcList.Add(calcAverage);

            IDictionary<string, object> calcMax = new Dictionary<string, object>();
            calcMax.Add("value", 3);
            calcMax.Add("name", "line.calculation.maximum");
            calcList.Add(calcMax);

            lineCalcSelection.Add(LIST_PARAMETER_TYPE, calcList);
            m_parameterInfo.Add(lineCalcSelection);

            // Added after the entry is already in the list. It still takes effect because the list
            // holds this same dictionary, not a copy. The value 2 is the average item.
            lineCalcSelection.Add("default", 2); // Default Average

            IDictionary<string, object> lineColSelection = new Dictionary<string, object>();
            lineColSelection.Add("key", "color");
            lineColSelection.Add("instance", "line");
            lineColSelection.Add("name", "line.color");
            lineColSelection.Add("type", LIST_PARAMETER_TYPE);

            IList<IDictionary<string, object>> colList = new List<IDictionary<string, object>>();

            IDictionary<string, object> colRed = new Dictionary<string, object>();
            colRed.Add("value", "1");
            colRed.Add("name", "line.color.red");
            colList.Add(colRed);

            IDictionary<string, object> colGreen = new Dictionary<string, object>();
            colGreen.Add("value", "2");
            colGreen.Add("name", "line.color.green");
            colList.Add(colGreen);

            IDictionary<string, object> colBlue = new Dictionary<string, object>();
            colBlue.Add("value", "3");
            colBlue.Add("name", "line.color.blue");
            colList.Add(colBlue);

            lineColSelection.Add(LIST_PARAMETER_TYPE, colList);
            m_parameterInfo.Add(lineColSelection);

            IDictionary<string, object> lineAxisSelection = new Dictionary<string, object>();
            lineAxisSelection.Add("key", "axis");
            lineAxisSelection.Add("instance", "line");
            lineAxisSelection.Add("name", "line.axis");
            lineAxisSelection.Add("type", LIST_PARAMETER_TYPE);

            IList<IDictionary<string, object>> axisList = new List<IDictionary<string, object>>();

            for (int a = 1; a <= AXIS_COUNT; a++)
            {
                IDictionary<string, object> axisItem = new Dictionary<string, object>();

                // Line axis values run from 1 to AXIS_COUNT, one-based like the scale_N element
                // names, while the per-axis settings use zero-based suffixes.
                axisItem.Add("value", a);
                axisItem.Add("name", "line.axis" + a);
                axisList.Add(axisItem);
            }

            lineAxisSelection.Add(LIST_PARAMETER_TYPE, axisList);
            m_parameterInfo.Add(lineAxisSelection);

            IDictionary<string, object> lineKobj = new Dictionary<string, object>();
            lineKobj.Add("key", "data");
            lineKobj.Add("instance", "line");
            lineKobj.Add("name", "line.data");
            lineKobj.Add("type", OUTPUT_PARAMETER_TYPE);
            lineKobj.Add("sensorsonly", true);
            m_parameterInfo.Add(lineKobj);

            IDictionary<string, object> archive = new Dictionary<string, object>();
            // Both key and type are ARCHIVE_PARAMETER_TYPE, so CreateProjectData looks up the
            // chosen archive with item[ARCHIVE_PARAMETER_TYPE].
            archive.Add("key", ARCHIVE_PARAMETER_TYPE);
            archive.Add("instance", "line");
            archive.Add("name", "line.archive");
            archive.Add("type", ARCHIVE_PARAMETER_TYPE);
            m_parameterInfo.Add(archive);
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
        /// Reads axis, precN, unitN and rangeN with the plain indexer, so a missing key throws
        /// KeyNotFoundException. Null is returned only when the line list is absent or not a
        /// List&lt;object&gt;, after the chart part has already been built.
        /// </summary>
        public override byte[] CreateProjectData(IDictionary<string, object> configuration)
        {
            XElement projectNode = new XElement("project");

            object axisCount = configuration["axis"];

            XElement chartNode = new XElement("chart", new XAttribute("axis", axisCount));
            // The raw value goes into the axis attribute as is and is parsed as an int to bound
            // the loop: a count of 2 produces scale_1 and scale_2.
            int axes = int.Parse(axisCount.ToString());

            for (int axis = 0; axis < axes; axis++)
            {
                // Element names are one-based and configuration keys zero-based: axis 0 writes
                // scale_1 from prec0 and unit0.
                XElement scaleNode = new XElement("scale_" + (axis + 1), new XAttribute("prec", configuration["prec" + axis]), new XAttribute("unit", configuration["unit" + axis]));

                // bool.Parse on the text accepts True or False in any letter case and throws
                // FormatException on anything else. min and max are read only on this branch.
                if (bool.Parse(configuration["range" + axis].ToString()))
                {
                    scaleNode.Add(new XAttribute("min", configuration["min" + axis]));
                    scaleNode.Add(new XAttribute("max", configuration["max" + axis]));
                }

                chartNode.Add(scaleNode);
            }

            // The five reload spans are fixed and do not depend on the configuration; their
            // element names match the five archive elements written per line below.
            XElement reloadNode = new XElement("reload");

            // Default reload
            reloadNode.Add(new XElement("archiv_hour", new XAttribute("span", 1)));
            reloadNode.Add(new XElement("archiv_day", new XAttribute("span", 10)));
            reloadNode.Add(new XElement("archiv_week", new XAttribute("span", 45)));
            reloadNode.Add(new XElement("archiv_month", new XAttribute("span", 180)));
            reloadNode.Add(new XElement("archiv_year", new XAttribute("span", 2160)));

            chartNode.Add(reloadNode);

            object lineList;

            // Checked only after the axis part is built, so returning null here discards that
            // work.
            if (!configuration.TryGetValue("line", out lineList) || !(lineList is List<object>))
            {
                return null;
            }

            XElement linesNode = new XElement("lines");

            // Each element must be an IDictionary. A missing key in a line item skips that whole
            // line, and the other lines are still written.
            foreach (IDictionary<string, object> item in (List<object>)lineList)
            {
                try
                {
                    XElement lineNode = new XElement("line",
                        new XAttribute("title", item["title"]),
                        new XAttribute("calc", item["calc"]),
                        new XAttribute("color", item["color"]),
                        new XAttribute("axis", item["axis"]),
                        new XAttribute("tag", PluginManager.GetKObject(item["data"].ToString())));

                    // The hour id comes from the line's archive value. Each later id is
                    // PluginManager.GetArchive of the previous id with second argument 1, 2, 3 or
                    // 4, so the five calls must stay in this order.
                    int archiveObject = PluginManager.GetArchive(item[ARCHIVE_PARAMETER_TYPE].ToString());
                    lineNode.Add(new XElement("archiv_hour", new XAttribute("id", archiveObject)));
                    archiveObject = PluginManager.GetArchive(archiveObject, 1);
                    lineNode.Add(new XElement("archiv_day", new XAttribute("id", archiveObject)));
                    archiveObject = PluginManager.GetArchive(archiveObject, 2);
                    lineNode.Add(new XElement("archiv_week", new XAttribute("id", archiveObject)));
                    archiveObject = PluginManager.GetArchive(archiveObject, 3);
                    lineNode.Add(new XElement("archiv_month", new XAttribute("id", archiveObject)));
                    archiveObject = PluginManager.GetArchive(archiveObject, 4);
                    lineNode.Add(new XElement("archiv_year", new XAttribute("id", archiveObject)));

                    linesNode.Add(lineNode);
                }
                catch (KeyNotFoundException)
                {
                }
            }

            chartNode.Add(linesNode);

            projectNode.Add(chartNode);

            // Unindented XML, returned as UTF-8 bytes without a byte order mark.
            return Encoding.UTF8.GetBytes(projectNode.ToString(SaveOptions.DisableFormatting));
        }
    }
}
