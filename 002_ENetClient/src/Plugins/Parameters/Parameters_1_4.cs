/*
 * Describes the configurable parameters of plugin "1-4" as dictionary descriptors, turns a
 * filled-in configuration into project and user XML returned as UTF-8 bytes, and holds back
 * broadcasts for an instance that is not yet showing. The constructor builds the descriptor list
 * once and GetParameterInfo hands it out. Both XML builders read the same "module" list from the
 * configuration, whose entries use the descriptor keys. ReceiveBroadcast shares m_keys and
 * m_values with a background thread under lock(this): the first broadcast for a hidden instance
 * asks for visibility and starts the thread, and later ones append. The thread replays the pairs
 * once the instance shows, or drops them after the timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters {

	/// <summary>
    /// Parameter information for plugin 1_4
    /// </summary>
    public class Parameters_1_4 : AbstractParameters {
		
		/// <summary>
		/// Broadcast keys are matched against this id as a prefix in ReceiveBroadcast.
		/// </summary>
		private const String PLUGIN_ID = "1-4";
		
        private const string BROADCAST_DELAY_THREAD_NAME = "Broacast Delay";
		
        /// <summary>
        /// Milliseconds the delay thread waits for the instance to show before discarding the
        /// buffered broadcasts.
        /// </summary>
        private const long BROADCAST_DELAY_TIMEOUT = 60000;
		
		/// <summary>
        /// Buffer to collect relevant keys
        /// </summary>
		private List<string> m_keys;

		/// <summary>
        /// Buffer to collect relevant values
        /// </summary>
		private List<string> m_values;
		
		/// <summary>
        /// Parameter information
        /// </summary>
        IList<IDictionary<String, Object>> m_parameterInfo = new List<IDictionary<String, Object>>();
		
		/// <summary>
        /// Initializes a new instance of the <see cref="ENetClient.Plugins.Parameters.Parameters_1_4"/> class.
        /// </summary>
		public Parameters_1_4() : base() {
			// The first descriptor has key "module" and allows one to three entries. Later
			// descriptors carry "instance" = "module", which refers to it by key.
			IDictionary<string, object> moduleParameter = new Dictionary<string, object>();
	        moduleParameter.Add("key", "module");
	        moduleParameter.Add("name", "module.management");
	        moduleParameter.Add("type", FACTORY_PARAMETER_TYPE);
	        moduleParameter.Add("min", 1);
	        moduleParameter.Add("max", 3);
	        m_parameterInfo.Add(moduleParameter);
			IDictionary<string, object> typeParameter = new Dictionary<string, object>();
	        typeParameter.Add("key", "type");
	        typeParameter.Add("instance", "module");
	        typeParameter.Add("primary", true);
			typeParameter.Add("unique", true);
	        typeParameter.Add("name", "energy.type");
	        typeParameter.Add("type", LIST_PARAMETER_TYPE);
	        IList<IDictionary<String, Object>> typeValues = new List<IDictionary<String, Object>>();
	        IDictionary<string, object> powerValue = new Dictionary<string, object>();
	        powerValue.Add("value", "#POWER");
	        powerValue.Add("name", "energy.type.power");
	        typeValues.Add(powerValue);
			// The choices are stored under a key equal to LIST_PARAMETER_TYPE, so "#POWER" is the
			// only value this descriptor offers.
			typeParameter.Add(LIST_PARAMETER_TYPE, typeValues);
	        m_parameterInfo.Add(typeParameter);
			IDictionary<string, object> archiveParameter = new Dictionary<string, object>();
	        archiveParameter.Add("key", ARCHIVE_PARAMETER_TYPE);
	        archiveParameter.Add("instance", "module");
	        archiveParameter.Add("name", "energy.archive");
	        archiveParameter.Add("type", ARCHIVE_PARAMETER_TYPE);
	        m_parameterInfo.Add(archiveParameter);
			IDictionary<string, object> dateParameter = new Dictionary<string, object>();
	        dateParameter.Add("key", "billing_date");
	        dateParameter.Add("instance", "module");
	        dateParameter.Add("name", "energy.billing.date");
	        dateParameter.Add("type", DATE_PARAMETER_TYPE);
	        m_parameterInfo.Add(dateParameter);
			// The "option", "optionfun" and "optionref" entries tie this field to the "type" key
			// with "eq" and "#POWER". Its key is the one CreateUserData reads for power modules.
			IDictionary<string, object> prevWattParameter = new Dictionary<string, object>();
	        prevWattParameter.Add("key", "previous.consumption.power");
	        prevWattParameter.Add("option", "type");
	        prevWattParameter.Add("optionfun", "eq");
	        prevWattParameter.Add("optionref", "#POWER");
	        prevWattParameter.Add("instance", "module");
	        prevWattParameter.Add("name", "energy.previous.consumption.power");
	        prevWattParameter.Add("type", INLINE_REAL_PARAMETER_TYPE);
	        prevWattParameter.Add("min", 0);
	        m_parameterInfo.Add(prevWattParameter);
			IDictionary<string, object> lowerParameter = new Dictionary<string, object>();
	        lowerParameter.Add("key", "lower_threshold");
	        lowerParameter.Add("instance", "module");
	        lowerParameter.Add("name", "energy.lower.threshold");
	        lowerParameter.Add("type", INLINE_INT_PARAMETER_TYPE);
	        lowerParameter.Add("min", 0);
			// Both thresholds use the same settings: default 5 within the range 0 to 100.
			lowerParameter.Add("default", 5);
			lowerParameter.Add("max", 100);
	        m_parameterInfo.Add(lowerParameter);
			IDictionary<string, object> upperParameter = new Dictionary<string, object>();
	        upperParameter.Add("key", "upper_threshold");
	        upperParameter.Add("instance", "module");
	        upperParameter.Add("name", "energy.upper.threshold");
	        upperParameter.Add("type", INLINE_INT_PARAMETER_TYPE);
	        upperParameter.Add("min", 0);
			upperParameter.Add("default", 5);
			upperParameter.Add("max", 100);
	        m_parameterInfo.Add(upperParameter);
		}
		
		public override string GetPluginID() {
			return PLUGIN_ID;
		}

		/// <summary>
        /// Gets the parameter information
        /// </summary>
        /// <returns>The parameter information</returns>
        public override IList<IDictionary<string, object>> GetParameterInfo() {
			// Returns the list built in the constructor itself, so every caller sees the same
			// instance.
			return m_parameterInfo;
		}

		/// <summary>
        /// Creates the project data
        /// </summary>
        /// <returns>The project data</returns>
        /// <param name="configuration">The configuration</param>
        public override byte[] CreateProjectData(IDictionary<String, Object> configuration) {
			XElement project = new XElement("project");
	
	        Object moduleList;
	        // A configuration without a "module" entry, or one whose value is not a List<Object>,
	        // yields null rather than an empty project.
	        if (!configuration.TryGetValue("module", out moduleList) || !(moduleList is List<Object>)) {
	            return null;
	        }
			
			var modules = (List<Object>)moduleList;
			int idx = 0;
			// Each list element must be an IDictionary<String, Object>; any other element throws
			// InvalidCastException from the foreach.
			foreach (IDictionary<String, Object> module in modules) {
	            try {
		            project.Add(new XElement("module",
			                                 new XAttribute("idx", idx),
			                                 new XAttribute("type", module["type"]),
			                                 new XAttribute(ARCHIVE_PARAMETER_TYPE, PluginManager.GetArchive(module[ARCHIVE_PARAMETER_TYPE].ToString()))));
		            // idx advances only after an element was added. A module missing a key is
		            // skipped without leaving a gap: modules A, B (no archive) and C get idx 0 and
		            // 1.
		            idx++;
				} catch (KeyNotFoundException) {}
			}
			
			// The XML is written without indentation, then encoded as UTF-8.
			return System.Text.Encoding.UTF8.GetBytes(project.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
        /// Creates the user data
        /// </summary>
        /// <returns>The user data</returns>
        /// <param name="configuration">The configuration</param>
        public override byte[] CreateUserData(IDictionary<String, Object> configuration) {
			XElement userdef = new XElement("userdef");
			Object moduleList;
	        if (!configuration.TryGetValue("module", out moduleList) || !(moduleList is List<Object>)) {
	            return null;
	        }
			// Several modules of one type collapse to one "userdef" module element, built from the
			// first of them.
			var modules = (List<Object>)moduleList;
			List<String> types = new List<string>();
			foreach (IDictionary<String, Object> module in modules) {
				string type;
				Object value;
				double consumption = 0.0;
				// Each module must carry a string "type". A missing key throws out of this method,
				// because the try further down covers only the element construction.
				var modType = (String)module["type"];
				if (modType.Equals("#GAS")) {
					type = "Gas";
					if (module.TryGetValue("previous.consumption.gas", out value)) {
		                // A comma is swapped for a dot before parsing with the invariant culture,
		                // so "12.5" and "12,5" both parse as 12.5 whatever the current culture.
		                // A failed parse leaves consumption at 0.
		                Double.TryParse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out consumption);
		            }
				} else if (modType.Equals("#WATER")) {
					// Water and power use the same parsing as gas: a comma becomes a dot and the
					// invariant culture is used, with 0 on failure.
					type = "Water";
					if (module.TryGetValue("previous.consumption.water", out value)) {
		                Double.TryParse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out consumption);
		            }
				} else if (modType.Equals("#POWER")) {
					type = "Power";
					if (module.TryGetValue("previous.consumption.power", out value)) {
		                Double.TryParse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out consumption);
		            }
				} else {
					// Unknown type values add nothing and are not recorded in types.
					continue;
				}
				// Consumption was parsed before this check, so for a repeated type that value is
				// computed and then discarded.
				if (!types.Contains(type)) {
					types.Add(type);
					// Without a parseable "billing_date" the attribute receives DateTime.MaxValue,
					// written with the current culture.
					DateTime billing_date = DateTime.MaxValue;
		            if (module.TryGetValue("billing_date", out value)) {
		                if (long.TryParse(value.ToString(), out long javaDate)) {
		                    // The stored value is milliseconds since 1970-01-01, as the page's other
		                    // times. For example, 86,400,000 becomes 1970-01-02.
		                    billing_date = new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(javaDate);
		                }
		            }
					// Thresholds stay 0.0 when absent or unparseable. Unlike consumption, they are
					// parsed with the current culture and NumberStyles.Any, so no comma swap
					// happens.
					var lowerThreshold = 0.0;
					if (module.TryGetValue("lower_threshold", out value)) {
		                Double.TryParse(value.ToString(), NumberStyles.Any, Thread.CurrentThread.CurrentCulture, out lowerThreshold);
		            }
					var upperThreshold = 0.0;
					if (module.TryGetValue("upper_threshold", out value)) {
		                Double.TryParse(value.ToString(), NumberStyles.Any, Thread.CurrentThread.CurrentCulture, out upperThreshold);
		            }
					// The attributes are fixed zeros, false and DateTime.MaxValue, except id,
					// billing_date, previous_consumption and the thresholds.
					try {
						userdef.Add(new XElement("module",
						                         new XAttribute("id", type),
						                         new XAttribute("billing_date", billing_date.ToString()),
						                         new XAttribute("base_charge", 0),
						                         new XAttribute("price_per_unit", 0),
						                         new XAttribute("tax", 0),
						                         new XAttribute("price_mode", false),
						                         new XAttribute("next_basecharge", 0),
						                         new XAttribute("next_ppu", 0),
						                         new XAttribute("next_tax", 0),
						                         new XAttribute("change_basecharge", DateTime.MaxValue),
						                         new XAttribute("change_ppu", DateTime.MaxValue),
						                         new XAttribute("change_tax", DateTime.MaxValue),
						                         new XAttribute("previous_consumption", consumption.ToString(Thread.CurrentThread.CurrentCulture)),
						                         new XAttribute("previous_price", 0),
						                         new XAttribute("lower_threshold", lowerThreshold),
						                         new XAttribute("upper_threshold", upperThreshold)));
					} catch (KeyNotFoundException) {}
				}
			}
							
			return System.Text.Encoding.UTF8.GetBytes(userdef.ToString(SaveOptions.DisableFormatting));
		}
		
		/// <summary>
        /// Received a broadcast
        /// If the plugin instance isn't showing the broadcast event will be delayed to display
        /// the plugin instance at first. The plugin instances are initialized not showing to speed
        /// up the startup time. So it's necessary to request a show call from the plugin but not
        /// to reset the html content to empty directly.
        /// </summary>
        /// <param name="pluginInstance">The plugin instance that the broadcast was send to</param>
        /// <param name="key">The data key</param>
        /// <param name="value">The data value</param>
        public override bool ReceiveBroadcast(PluginInstance pluginInstance, String key, String value) {
            // A key outside this plugin's prefix is returned true untouched.
            if (!key.StartsWith(PLUGIN_ID)) {//catch broadcast of further plugins
				return true;
			}

            // A showing instance gets true at once. Only hidden instances have their broadcasts
            // buffered.
            if (!pluginInstance.IsShowing()) {
				// The lock guards m_keys and m_values against the delay thread, which clears them
				// under the same lock.
				lock (this) {
	                // A null m_keys means no delay thread is running. The buffer belongs to this
	                // object, not to an instance, and the thread replays to the pluginInstance
	                // captured when it started.
	                if (m_keys == null) {
	                	ENetClient.Visualisation.WebBrowser
                           .GetInstance()
                           .GetJSPluginManager()
                           .setPluginInstanceVisibility(pluginInstance.GetUUID(), true);

	                    m_keys = new List<string>();
						m_values = new List<string>();
						
	                    new Thread(() => {
	                                   // The deadline is 60000 ms × 10,000 ticks per millisecond =
	                                   // 600,000,000 ticks after now. Polling every 100 ms, it is
	                                   // checked about 600 times.
	                                   long timeout = DateTime.Now.Ticks + BROADCAST_DELAY_TIMEOUT * TimeSpan.TicksPerMillisecond;
                                        while(!pluginInstance.IsShowing() && DateTime.Now.Ticks < timeout) {
                                           Thread.Sleep(100);
                                       }

                                       // Replaying and clearing under the lock means no broadcast
                                       // can be appended between the last replay and the reset to
                                       // null.
                                       lock (this) {
                                           if (pluginInstance.IsShowing()) {
												// Pairs are replayed in arrival order. m_values[i]
												// belongs to m_keys[i] because both are appended
												// together under the lock.
												var currentKeys = m_keys;
                                               for (int i = 0, l = currentKeys.Count; i < l; i++) {
                                                   var innerKey = currentKeys[i];
                                                   var innerVal = m_values[i];
                                                   // Invoke runs each replay on the main form's thread
                                                   // and waits for it before the next pair.
                                                   MainForm.GetInstance().Invoke(
                                                       (MainForm.ReceiveBroadcastReal)(
                                                           (innerKey2, innerVal2) => pluginInstance.ReceiveBroadcastReal(innerKey2, innerVal2)),
                                                       innerKey,
                                                       innerVal);
                                               }
                                           }
											   // Collection has either been sent or the plugin isn't showing.
											   // In both cases drop collection:
                                               m_keys = null;
											   m_values = null;
                                           }
                                   }) { Name = BROADCAST_DELAY_THREAD_NAME, IsBackground = true}.Start();
	                }
					
					// Every broadcast, including the one that started the thread, is appended
					// here. The thread cannot read the lists until this lock is released.
					m_keys.Add(key);
					m_values.Add(value);
	            }
				// Returns false for a broadcast that was buffered rather than delivered.
				return false;
			}
			
			return true;
        }
	}
}
