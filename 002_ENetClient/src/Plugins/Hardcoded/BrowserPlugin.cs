/*
 * Describes the built-in browser plug-in for the base Plugin type, with the ID "hc-browser" that
 * Parameters_hc_browser also returns, so ParametersManager finds its handler under that key.
 */
using System.Reflection;

using hs_client_framework;

using ENetClient.Settings;

/// <summary>
/// Browser plug-in.
/// </summary>
namespace ENetClient.Plugins.Hardcoded
{
  /// <summary>
  /// Browser plug-in.
  /// </summary>
  public class BrowserPlugin : Plugin
  {
    /// <summary>
    /// The scheme is https when the configuration reports HTTPS enabled and http otherwise, and the
    /// host is always the loopback address.
    /// </summary>
    public BrowserPlugin() : base("http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://127.0.0.1/hc/browserPlugin", "hc-browser")
    {
      m_assembly = Assembly.GetExecutingAssembly();
      m_mainClassName = "ENetClient.Plugins.Hardcoded.Browser.BrowserQuadContent";
      m_id = "hc-browser";
      m_name = "Browser";
    }
  }
}
