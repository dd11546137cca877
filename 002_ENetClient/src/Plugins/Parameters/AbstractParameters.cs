/*
 * Base for per-plug-in parameter handlers. A subclass reports its plug-in ID and may describe
 * editable parameters as key/value dictionaries whose "type" and "regex" entries use the constants
 * here. It also converts between configuration dictionaries and project or user bytes. The
 * defaults return null or a fixed bool, so a subclass overrides only what its plug-in supports.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms.Integration;
using System.Reflection;

using hs_client_framework;

/// <summary>
/// Abstract parameters.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Abstract parameters.
  /// </summary>
  public abstract class AbstractParameters
  {
    public const string FACTORY_PARAMETER_TYPE = "factory";
    public const string DISCOVERY_PARAMETER_TYPE = "discovery";
    public const string LIST_PARAMETER_TYPE = "list";
    public const string LABEL_PARAMETER_TYPE = "label";
    public const string BUTTON_PARAMETER_TYPE = "button";
    public const string INLINE_TEXT_PARAMETER_TYPE = "inline-text";
    public const string INLINE_PASSWORD_PARAMETER_TYPE = "inline-password";
    public const string INLINE_INT_PARAMETER_TYPE = "inline-int";
    public const string INLINE_REAL_PARAMETER_TYPE = "inline-real";
    public const string DATE_PARAMETER_TYPE = "date";
    public const string CHECK_PARAMETER_TYPE = "check";
    public const string DIRECTORY_PARAMETER_TYPE = "directory";
    public const string INPUT_PARAMETER_TYPE = "input";
    public const string OUTPUT_PARAMETER_TYPE = "output";
    public const string ARCHIVE_PARAMETER_TYPE = "archive";
    public const string IP_REGEX = "^((((25[0-5])|(2[0-4][0-9])|([0-1]?[0-9]?[0-9]))\\.){3}((25[0-5])|(2[0-4][0-9])|([0-1]?[0-9]?[0-9])))$";
    /// <summary>
    /// Accepts an optional http or https prefix, then either a host name ending in two- or
    /// three-letter dotted parts or an IPv4 address. An optional port up to 65535 and an optional
    /// slash-led path may follow.
    /// </summary>
    public const string URL_REGEX = "^(http[s]?:\\/\\/)?((([0-9A-Za-z-\\.@:%_\\\u200C\u200B+~#=]+)+((\\.[a-zA-Z]{2,3})+))|((((25[0-5])|(2[0-4][0-9])|([0-1]?[0-9]?[0-9]))\\.){3}((25[0-5])|(2[0-4][0-9])|([0-1]?[0-9]?[0-9]))))(:((6553[0-5])|(655[0-2][0-9])|(65[0-4][0-9]{2})|(6[0-4][0-9]{3})|([0-5]?[0-9]{0,3}[0-9])))?(\\/(.)*)?$";

    /// <summary>
    /// This is the key in ParametersManager; if two handlers return the same ID, the later
    /// registration replaces the earlier one.
    /// </summary>
    public abstract string GetPluginID();

    /// <summary>
    /// A null from these defaults means the handler offers nothing for that step.
    /// </summary>
    public virtual IList<IDictionary<string, object>> GetParameterInfo()
    {
      return null;
    }

    public virtual byte[] CreateProjectData(IDictionary<string, object> configuration)
    {
      return null;
    }

    public virtual byte[] CreateUserData(IDictionary<string, object> configuration)
    {
      return null;
    }

    public virtual IDictionary<string, object> Parse(byte[] data)
    {
      return null;
    }

    /// <summary>
    /// By default, preparation succeeds and no built-in configuration is offered.
    /// </summary>
    public virtual bool PrepareConfiguration(PluginInstance pluginInstance)
    {
      return true;
    }

    public virtual bool CanConfigure()
    {
      return false;
    }

    /// <summary>
    /// Simulates a click on each CConfigButton child by reading its non-public "action" field
    /// through reflection and invoking the stored delegate; if no field of that name exists, the
    /// button is skipped.
    /// </summary>
    public virtual void StartBuiltInConfiguration(PluginInstance pluginInstance, Canvas canvas)
    {
      foreach(UIElement child in canvas.Children)
      {
        if(child is hs_client_framework.UI.Module.CConfigButton)
        {
          FieldInfo action = typeof(hs_client_framework.UI.Module.CConfigButton).GetField("action",
            BindingFlags.NonPublic | BindingFlags.Instance);

          if(action != null)
          {
            ((Action)action.GetValue(child)).Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The framework host sits 40 above the plug-in host and is 80 taller, and both canvases are
    /// shifted up 40 and made 40 taller than their parents. For x=100, y=200, width=300,
    /// height=150, the framework host is at (100,160) and sized 300 by 230, and the plug-in host is
    /// at (100,200) and sized 300 by 150.
    /// </summary>
    public virtual void SetCanvasPositionAndSize(PluginInstance pluginInstance, Canvas canvas, int x, int y, int width, int height)
    {
      MainForm mainForm = MainForm.GetInstance();
      ElementHost pluginFrameworkHost = mainForm.GetPluginFrameworkHost();
      pluginFrameworkHost.Left = x;
      pluginFrameworkHost.Top = y - 40;
      pluginFrameworkHost.Width = width;
      pluginFrameworkHost.Height = height + 40 + 40;

      Canvas pluginFrameworkParentCanvas = mainForm.GetPluginFrameworkParentCanvas();
      Canvas pluginFrameworkCanvas = mainForm.GetPluginFrameworkCanvas();
      Canvas.SetTop(pluginFrameworkCanvas, -40);
      pluginFrameworkCanvas.Width = pluginFrameworkParentCanvas.Width;
      pluginFrameworkCanvas.Height = pluginFrameworkParentCanvas.Height + 40;

      pluginFrameworkHost.Update();

      ElementHost pluginHost = mainForm.GetPluginHost();
      pluginHost.Left = x;
      pluginHost.Top = y;
      pluginHost.Width = width;
      pluginHost.Height = height;

      Canvas pluginParentCanvas = mainForm.GetPluginParentCanvas();
      Canvas.SetTop(canvas, -40);
      canvas.Width = pluginParentCanvas.Width;
      canvas.Height = pluginParentCanvas.Height + 40;

      pluginHost.Update();

      // The background is painted once per handler instance; because ParametersManager keeps one
      // instance per plug-in ID, later canvases passed for that ID are left unpainted.
      if(!m_backgroundSet)
      {
        m_backgroundSet = true;
        canvas.Background = new SolidColorBrush(Color.FromRgb(0, 0, 0));
      }
    }

    private bool m_backgroundSet = false;

    /// <summary>
    /// By default, broadcasts are accepted and the lifecycle hooks do nothing.
    /// </summary>
    public virtual bool ReceiveBroadcast(PluginInstance pluginInstance, string key, string value)
    {
      return true;
    }

    public virtual void OnBeforeRun(PluginInstance pluginInstance) { }

    public virtual void OnAfterRun(PluginInstance pluginInstance) { }

    public virtual void OnPluginInstanceVisible(PluginInstance pluginInstance, bool visible) { }

    public virtual void OnPluginInstanceDisposed(PluginInstance pluginInstance) { }
  }
}
