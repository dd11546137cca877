/*
 * Handles plug-in "1-9" as a list of UPnP devices stored in userdef XML. CreateUserData writes
 * each configured device as an upnp_device element under devicelist. Parse turns those elements
 * back into a "device" list of attribute dictionaries. OnBeforeRun and OnAfterRun switch the
 * shared main canvas between the plug-in canvas and the framework canvas around a run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Reflection;

using hs_client_framework;

/// <summary>
/// Parameters 1.9.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameters 1.9.
  /// </summary>
  public class Parameters_1_9 : AbstractParameters
  {
    private const string PLUGIN_ID = "1-9";

    public Parameters_1_9()
    {
    }

    public override string GetPluginID()
    {
      return PLUGIN_ID;
    }

    public override IDictionary<string, object> Parse(byte[] data)
    {
      IDictionary<string, object> configuration = new Dictionary<string, object>();

      try
      {
        // A list of objects, as CreateUserData reads it (and as the page's JSON comes back).
        List<object> devices = new List<object>();

        // Only devicelist elements directly under the root are read; if there are several, their
        // devices are merged into one list in document order.
        IEnumerable<XElement> deviceListElements = XElement.Load(XmlReader.Create(new MemoryStream(data))).Elements("devicelist");
        foreach(XElement deviceListElement in deviceListElements)
        {
          IEnumerable<XElement> deviceElements = deviceListElement.Elements("upnp_device");
          foreach(XElement deviceElement in deviceElements)
          {
            IDictionary<string, object> device = new Dictionary<string, object>();

            foreach(XAttribute attribute in deviceElement.Attributes())
            {
              // Values come back as strings whatever type was written, so a boolean "enabled"
              // written as true reads back as "true".
              device[attribute.Name.LocalName] = attribute.Value;
            }
            devices.Add(device);
          }
        }

        // No devices gives null, while malformed or null data is logged and gives an empty
        // dictionary.
        if(devices.Count == 0) return null;

        configuration["device"] = devices;
      }
      catch(Exception e)
      {
        LOG.LogWarning("Can't parse configuration data: " + e);
      }

      return configuration;
    }

    public override byte[] CreateUserData(IDictionary<string, object> configuration)
    {
      XElement userDefNode = new XElement("userdef");

      XElement deviceListNode = new XElement("devicelist");
      object deviceListValue;
      // Returns null unless "device" holds a non-empty List<object>; each device needs all six
      // keys, or KeyNotFoundException leaves the method.
      if(!configuration.TryGetValue("device", out deviceListValue) ||
        !(deviceListValue is List<object>))
        return null;

      List<object> deviceList = (List<object>)deviceListValue;
      if(deviceList.Count == 0)
        return null;

      foreach(IDictionary<string, object> device in deviceList)
      {
        deviceListNode.Add(new XElement("upnp_device", new object[] {
          new XAttribute("type", device["type"]),
          new XAttribute("name", device["name"]),
          new XAttribute("room", device["room"]),
          new XAttribute("udn", device["udn"]),
          new XAttribute("enabled", device["enabled"]),
          new XAttribute("displayname", device["displayname"]),
        }));
      }
      userDefNode.Add(deviceListNode);

      // The output is one unindented line of UTF-8 XML, which is the form Parse and the 1-8
      // handler read back.
      return Encoding.UTF8.GetBytes(userDefNode.ToString(SaveOptions.DisableFormatting));
    }

    public override bool CanConfigure()
    {
      return true;
    }

    /// <summary>
    /// Only the last child is checked: if it is a CButton, its non-public "onShortClick" delegate
    /// is invoked through reflection as if the button were clicked.
    /// </summary>
    public override void StartBuiltInConfiguration(PluginInstance pluginInstance, Canvas canvas)
    {
      int childCount = canvas.Children.Count;
      if(childCount == 0) return;

      UIElement child = canvas.Children[childCount - 1];
      if(child is CButton)
      {
        FieldInfo onClick = typeof(CButton).GetField("onShortClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if(onClick != null)
        {
          ((CButton.DelegateOnClick)onClick.GetValue(child)).Invoke();
        }
      }
    }

    /// <summary>
    /// This pair points the shared main canvas at the plug-in parent canvas for a run and back at
    /// the framework canvas afterwards.
    /// </summary>
    public override void OnBeforeRun(PluginInstance pluginInstance)
    {
      CQuadEnvironment._item.mainCanvas = MainForm.GetInstance().GetPluginParentCanvas();
    }

    public override void OnAfterRun(PluginInstance pluginInstance)
    {
      CQuadEnvironment._item.mainCanvas = MainForm.GetInstance().GetPluginFrameworkCanvas();
    }

    private static ENetClient.Logging.Logger LOG = ENetClient.Logging.LoggerFactory.GetLogger("plugin.builtin.1_9");
  }
}
