using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Timers;

namespace ENetClient.Plugins.Parameters {
	/// <summary>
    /// Parameter information for plugin 1_5
    /// </summary>
    public class Parameters_1_5 : AbstractParameters {
		
		private const String PLUGIN_ID = "1-5";
		
		/// <summary>
        /// Parameter information
        /// </summary>
        IList<IDictionary<String, Object>> m_parameterInfo = new List<IDictionary<String, Object>>();
		
		/// <summary>
        /// Initializes a new instance of the <see cref="ENetClient.Plugins.Parameters.Parameters_1_5"/> class.
        /// </summary>
		public Parameters_1_5() : base(){
		}
		
		public override string GetPluginID() {
			return PLUGIN_ID;
		}

		/// <summary>
        /// Gets the parameter information
        /// </summary>
        /// <returns>The parameter information</returns>
        public override IList<IDictionary<string, object>> GetParameterInfo() {
			return m_parameterInfo;
		}

		/// <summary>
        /// Creates the project data
        /// </summary>
        /// <returns>The project data</returns>
        /// <param name="configuration">The configuration</param>
        public override byte[] CreateProjectData(IDictionary<String, Object> configuration) {
			XElement project = new XElement("project");
			var idx = 0;
			try {
	        	// A missing flag skips gas. A non-bool value makes the cast throw
	        	// InvalidCastException, which is not caught.
	        	if ((bool)configuration["gas"]) {
					// idx++ assigns indices only to modules actually added, so they stay
					// consecutive.
					project.Add(new XElement("module", new XAttribute("idx", idx++), new XAttribute("type", "#GAS")));
				}
			} catch (KeyNotFoundException) {}
			
			try {
				if ((bool)configuration["water"]) {
					project.Add(new XElement("module", new XAttribute("idx", idx++), new XAttribute("type", "#WATER")));
				}
			} catch (KeyNotFoundException) {}
				
			try {
				// Power is always added and gets the next free index: 0, 1 or 2 depending on gas
				// and water.
				project.Add(new XElement("module", new XAttribute("idx", idx++), new XAttribute("type", "#POWER")));
			} catch (KeyNotFoundException) {}
			
			// Returned as UTF-8 bytes without indentation, like the other plugins.
			return System.Text.Encoding.UTF8.GetBytes(project.ToString(SaveOptions.DisableFormatting));
		}
	}
}
