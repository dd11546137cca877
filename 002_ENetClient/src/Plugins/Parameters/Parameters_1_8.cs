/*
 * Extends the "1-9" handler for plug-in "1-8" by adding playlists next to its device list. Parse
 * lets the base read the devices and then scans the same bytes again for playlists. CreateUserData
 * lets the base build its userdef XML and appends a playlists element to it. The keys "playlist"
 * and each playlist's "item" must match on both sides for data to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

using hs_client_framework;

/// <summary>
/// Parameters 1.8.
/// </summary>
namespace ENetClient.Plugins.Parameters
{
  /// <summary>
  /// Parameters 1.8.
  /// </summary>
  public class Parameters_1_8 : Parameters_1_9
  {
    private const string PLUGIN_ID = "1-8";

    public Parameters_1_8()
    {
    }

    public override string GetPluginID()
    {
      return PLUGIN_ID;
    }

    public override IDictionary<string, object> Parse(byte[] data)
    {
      // The base returns null when it finds no devices and an empty dictionary when the bytes fail
      // to parse, so builtInSettingsLoaded is also true after a parse failure.
      IDictionary<string, object> configuration = base.Parse(data);
      bool builtInSettingsLoaded = configuration != null;
      if(!builtInSettingsLoaded) configuration = new Dictionary<string, object>();

      try
      {
        // Lists of objects, as CreateUserData reads them (and as the page's JSON comes back).
        List<object> playlists = new List<object>();

        IEnumerable<XElement> playlistsElements = XElement.Load(XmlReader.Create(new MemoryStream(data))).Elements("playlists");
        foreach(XElement playlistsElement in playlistsElements)
        {
          IEnumerable<XElement> playlistElements = playlistsElement.Elements("playlist");
          foreach(XElement playlistElement in playlistElements)
          {
            IDictionary<string, object> playlist = new Dictionary<string, object>();

            List<object> playlistItems = new List<object>();
            IEnumerable<XElement> serviceSubElements = playlistElement.Elements("item");
            foreach(XElement serviceSubElement in serviceSubElements)
            {
              IDictionary<string, object> playlistItem = new Dictionary<string, object>();
              // Attributes are copied as strings keyed by their local names, so unknown ones pass
              // through unchanged.
              foreach(XAttribute attribute in serviceSubElement.Attributes())
              {
                playlistItem[attribute.Name.LocalName] = attribute.Value;
              }
              playlistItems.Add(playlistItem);
            }

            foreach(XAttribute attribute in playlistElement.Attributes())
            {
              playlist[attribute.Name.LocalName] = attribute.Value;
            }

            playlist["item"] = playlistItems;

            playlists.Add(playlist);
          }
        }

        // Null results only when neither devices nor playlists were found; with devices but no
        // playlists, an empty "playlist" list is still stored.
        if(playlists.Count == 0 && !builtInSettingsLoaded) return null;

        configuration["playlist"] = playlists;
      }
      catch(Exception e)
      {
        // After a failure, the base result, possibly empty, is returned without a "playlist"
        // entry.
        LOG.LogWarning("Can't parse configuration data: " + e);
      }

      return configuration;
    }

    public override byte[] CreateUserData(IDictionary<string, object> configuration)
    {
      // The base XML is reloaded so the playlists land inside the same userdef element; with no
      // devices the base returns null and a fresh userdef is used instead.
      byte[] builtInData = base.CreateUserData(configuration);
      bool builtInSettingsAvailable = builtInData != null;
      XElement userDefNode;
      if(builtInSettingsAvailable)
      {
        userDefNode = XElement.Load(XmlReader.Create(new MemoryStream(builtInData)));
      }
      else
      {
        userDefNode = new XElement("userdef");
      }

      XElement playlistsNode = new XElement("playlists");
      object playlistsValue;
      // Without a playlist list, the output equals the base result, which may be null.
      if(!configuration.TryGetValue("playlist", out playlistsValue) || !(playlistsValue is List<object>))
        return builtInSettingsAvailable ? builtInData : null;
      foreach(IDictionary<string, object> item in ((List<object>)playlistsValue))
      {
        // Each playlist needs "name" and "date", and each of its entries needs "server", "artist",
        // "album" and "title"; otherwise KeyNotFoundException leaves this method.
        XElement playlistNode = new XElement("playlist", new object[] {
          new XAttribute("name", item["name"]),
          new XAttribute("date", item["date"]),
        });
        object serviceValue;
        if(item.TryGetValue("item", out serviceValue) && serviceValue is List<object>)
        {
          foreach(IDictionary<string, object> service in ((List<object>)serviceValue))
          {
            playlistNode.Add(new XElement("item", new object[] {
              new XAttribute("server", service["server"]),
              new XAttribute("artist", service["artist"]),
              new XAttribute("album", service["album"]),
              new XAttribute("title", service["title"])
            }));
          }
          // A playlist is added only when it has an "item" list, so one without that list is left
          // out even though its name and date were read.
          playlistsNode.Add(playlistNode);
        }
      }
      userDefNode.Add(playlistsNode);
      return Encoding.UTF8.GetBytes(userDefNode.ToString(SaveOptions.DisableFormatting));
    }

    public override bool CanConfigure()
    {
      return true;
    }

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
    /// This empty override stops the base from pointing the main canvas at the plug-in parent
    /// canvas before a run; OnAfterRun is inherited and still sets the framework canvas afterwards.
    /// </summary>
    public override void OnBeforeRun(PluginInstance pluginInstance)
    {
    }

    private static ENetClient.Logging.Logger LOG = ENetClient.Logging.LoggerFactory.GetLogger("plugin.builtin.1_8");
  }
}
