/*
 * Describes a single directory setting, path, whose default is the current user's My Music folder,
 * and writes it into an XML project as the path attribute of a music element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
	public class Parameters_0_5 : AbstractParameters
	{
        const string PLUGIN_ID = "0-5";

        IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

		public Parameters_0_5()
		{
            IDictionary<string, object> dirRow = new Dictionary<string, object>();
            dirRow.Add("key", "path");
            dirRow.Add("name", "music.path");
            dirRow.Add("type", DIRECTORY_PARAMETER_TYPE);
            // The default is looked up once, when the object is constructed.
            dirRow.Add("default", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
            m_parameterInfo.Add(dirRow);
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
            XElement projectNode = new XElement("project");

            // Path.GetFullPath turns a relative path into an absolute one against the process's
            // current directory, so the project holds an absolute path. A missing path key throws
            // KeyNotFoundException.
            projectNode.Add(new XElement("music", new XAttribute("path", Path.GetFullPath(configuration["path"].ToString()))));

            return Encoding.UTF8.GetBytes(projectNode.ToString(SaveOptions.DisableFormatting));
        }
    }
}
