/*
 * Overrides neither a parameter list nor project data. Around a run, OnBeforeRun switches
 * CQuadEnvironment._item.mainCanvas to the plugin parent canvas, and only OnAfterRun sets it back
 * to the framework canvas.
 */
using hs_client_framework;

namespace ENetClient.Plugins.Parameters
{
	public class Parameters_0_6 : AbstractParameters
	{
        const string PLUGIN_ID = "0-6";

        public Parameters_0_6()
        {
        }

        public override string GetPluginID()
        {
            return PLUGIN_ID;
        }

        public override void OnBeforeRun(PluginInstance pluginInstance)
        {
            CQuadEnvironment._item.mainCanvas = MainForm.GetInstance().GetPluginParentCanvas();
        }

        public override void OnAfterRun(PluginInstance pluginInstance)
        {
            CQuadEnvironment._item.mainCanvas = MainForm.GetInstance().GetPluginFrameworkCanvas();
        }
    }
}
