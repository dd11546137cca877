/*
 * Registers the MicroMatic hardcoded plugin. Its base receives a loopback URL whose scheme follows
 * the HTTPS setting, and its main class is BrowserQuadContent from this assembly.
 */
using ENetClient.Settings;

namespace ENetClient.Plugins.Hardcoded
{
    public class MicroMaticPlugin : Plugin
    {
        public MicroMaticPlugin() : base("http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://127.0.0.1/hc/microMaticPlugin", "hc-micromatic")
        {
            this.m_assembly = System.Reflection.Assembly.GetExecutingAssembly();
            this.m_mainClassName = "ENetClient.Plugins.Hardcoded.Browser.BrowserQuadContent";
            
            this.m_id = "hc-micromatic";
            this.m_name = "MicroMatic";
        }
    }
}
