/*
 * Keeps a static registry of parameter handlers, each keyed by its own plug-in ID.
 * RegisterParameters must run before GetParameters can find anything; it builds one instance of
 * each handler class, stores it and logs the ID. GetParameters is then a plain lookup that yields
 * null for any ID not registered, so one shared instance serves every caller that asks for the
 * same plug-in.
 */
using System.Collections.Generic;

/// <summary>
/// Parameter manager to provide parameter support for plug-ins.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameter manager to provide parameter support for plug-ins.
  /// </summary>
  public static class ParametersManager
  {
    /// <summary>
    /// A plain Dictionary with no locking; entries are written only by RegisterParameters, and the
    /// key is taken from the handler rather than from a fixed string here.
    /// </summary>
    private static IDictionary<string, AbstractParameters> m_parameters = new Dictionary<string, AbstractParameters>();

    /// <summary>
    /// Register parameters.
    /// </summary>
    public static void RegisterParameters()
    {
      // Each block constructs a handler, keys it by GetPluginID and logs that ID; another handler
      // is registered by adding another block like this.
      AbstractParameters parameters_0_2 = new Parameters_0_2();
      m_parameters[parameters_0_2.GetPluginID()] = parameters_0_2;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_0_2.GetPluginID());

      AbstractParameters parameters_0_3 = new Parameters_0_3();
      m_parameters[parameters_0_3.GetPluginID()] = parameters_0_3;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_0_3.GetPluginID());

      AbstractParameters parameters_0_5 = new Parameters_0_5();
      m_parameters[parameters_0_5.GetPluginID()] = parameters_0_5;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_0_5.GetPluginID());

      AbstractParameters parameters_0_6 = new Parameters_0_6();
      m_parameters[parameters_0_6.GetPluginID()] = parameters_0_6;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_0_6.GetPluginID());

      AbstractParameters parameters_1_1 = new Parameters_1_1();
      m_parameters[parameters_1_1.GetPluginID()] = parameters_1_1;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_1.GetPluginID());

      AbstractParameters parameters_1_2 = new Parameters_1_2();
      m_parameters[parameters_1_2.GetPluginID()] = parameters_1_2;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_2.GetPluginID());

      AbstractParameters parameters_1_3 = new Parameters_1_3();
      m_parameters[parameters_1_3.GetPluginID()] = parameters_1_3;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_3.GetPluginID());

      AbstractParameters parameters_1_4 = new Parameters_1_4();
      m_parameters[parameters_1_4.GetPluginID()] = parameters_1_4;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_4.GetPluginID());

      AbstractParameters parameters_1_5 = new Parameters_1_5();
      m_parameters[parameters_1_5.GetPluginID()] = parameters_1_5;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_5.GetPluginID());

      AbstractParameters parameters_1_6 = new Parameters_1_6();
      m_parameters[parameters_1_6.GetPluginID()] = parameters_1_6;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_6.GetPluginID());

      AbstractParameters parameters_1_8 = new Parameters_1_8();
      m_parameters[parameters_1_8.GetPluginID()] = parameters_1_8;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_8.GetPluginID());

      AbstractParameters parameters_1_9 = new Parameters_1_9();
      m_parameters[parameters_1_9.GetPluginID()] = parameters_1_9;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_9.GetPluginID());

      AbstractParameters parameters_1_13 = new Parameters_1_13();
      m_parameters[parameters_1_13.GetPluginID()] = parameters_1_13;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_1_13.GetPluginID());

      AbstractParameters parameters_hc_browser = new Parameters_hc_browser();
      m_parameters[parameters_hc_browser.GetPluginID()] = parameters_hc_browser;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_hc_browser.GetPluginID());

      AbstractParameters parameters_hc_micromatic = new Parameters_hc_micromatic();
      m_parameters[parameters_hc_micromatic.GetPluginID()] = parameters_hc_micromatic;
      LOG.LogDebug("Parameter support registered for plug-in: " + parameters_hc_micromatic.GetPluginID());
    }

    /// <summary>
    /// Returns framework parameters.
    /// </summary>
    /// <param name="pluginID">The plugin identifier.</param>
    /// <returns>The framework parameter instance.</returns>
    public static AbstractParameters GetParameters(string pluginID)
    {
      // An unknown ID, or one requested before RegisterParameters has run, gives null; a null ID
      // makes ContainsKey throw ArgumentNullException.
      if(m_parameters.ContainsKey(pluginID))
        return m_parameters[pluginID];
      return null;
    }

    /// <summary>
    /// Static initializers run before the first static method call, so LOG is already set when
    /// RegisterParameters uses it, even though it is declared last.
    /// </summary>
    private static ENetClient.Logging.Logger LOG = ENetClient.Logging.LoggerFactory.GetLogger("parameters.manager");
  }
}
