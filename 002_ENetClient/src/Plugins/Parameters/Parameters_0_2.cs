/*
 * Describes the settings of a plugin whose instances live under the key cam, turns a filled-in
 * configuration into an XML project, and fits the plugin's host and canvas into the main window.
 * The constructor builds the description list once: a cam factory, the title, URL and refresh
 * entries of each instance, and three entries per button. CreateProjectData walks the configured
 * cam instances and writes one cam element for each, with a cmd child for every button whose
 * command is not none. SetCanvasPositionAndSize places the host, enlarges the canvas upward, and
 * tracks the layout listener it adds in a shared field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Media;

namespace ENetClient.Plugins.Parameters
{
	public class Parameters_0_2 : AbstractParameters
	{
        const string PLUGIN_ID = "0-2";

        /// <summary>
        /// Shared by the constructor and CreateProjectData, so the keys cmd0 to cmd5, text0 to
        /// text5 and data0 to data5 and the pos values 1 to 6 all change together with it.
        /// </summary>
        const int BUTTON_COUNT = 6;

        /// <summary>
        /// Filled once by the constructor; GetParameterInfo hands out this same list, so any change
        /// a caller makes shows in later calls.
        /// </summary>
        IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

        /// <summary>
        /// The inner canvas that last got the layout listener, so repeated resize calls on the same
        /// canvas do not stack extra LayoutUpdated handlers; null once that listener removed itself.
        /// </summary>
        Canvas m_layoutUpdatedListenerRegistered;

        public Parameters_0_2()
        {
            // Factory entry whose key cam is both the instance name the entries below refer to and
            // the configuration key CreateProjectData reads the instance list from.
            IDictionary<string, object> camInstanceSet = new Dictionary<string, object>();

            camInstanceSet.Add("key", "cam");
            camInstanceSet.Add("name", "cam.management");
            camInstanceSet.Add("type", FACTORY_PARAMETER_TYPE);
            camInstanceSet.Add("min", 1);
            camInstanceSet.Add("max", 100);
            m_parameterInfo.Add(camInstanceSet);

            IDictionary<string, object> camLabel = new Dictionary<string, object>();
            // The key is spelled titel here and must stay so, because CreateProjectData reads
            // item["titel"] and writes an attribute of that name.
            camLabel.Add("key", "titel");
            camLabel.Add("instance", "cam");
            camLabel.Add("primary", true);
            camLabel.Add("name", "cam.name");
            camLabel.Add("type", INLINE_TEXT_PARAMETER_TYPE);
            camLabel.Add("min", 1);
            camLabel.Add("max", 255);
            m_parameterInfo.Add(camLabel);

            IDictionary<string, object> camURL = new Dictionary<string, object>();
            camURL.Add("key", "url");
            camURL.Add("instance", "cam");
            camURL.Add("name", "cam.url");
            camURL.Add("type", INLINE_TEXT_PARAMETER_TYPE);
            camURL.Add("max", 255);
            camURL.Add("regex", URL_REGEX);
            m_parameterInfo.Add(camURL);

            IDictionary<string, object> camRefresh = new Dictionary<string, object>();
            camRefresh.Add("key", "refresh");
            camRefresh.Add("instance", "cam");
            camRefresh.Add("name", "cam.refresh");
            camRefresh.Add("type", INLINE_INT_PARAMETER_TYPE);
            // The default equals the minimum, so an untouched value is the lowest allowed one,
            // 100, within 100 to 60000.
            camRefresh.Add("min", 100);
            camRefresh.Add("default", 100);
            camRefresh.Add("max", 60000);
            m_parameterInfo.Add(camRefresh);

            // Each pass adds three entries, cmdN, textN and dataN, so with six buttons the list
            // ends with 4 + 18 = 22 entries.
            for (int buttonIndex = 0; buttonIndex < BUTTON_COUNT; buttonIndex++)
            {
                IDictionary<string, object> camBtnCmd = new Dictionary<string, object>();
                camBtnCmd.Add("key", "cmd" + buttonIndex);
                camBtnCmd.Add("instance", "cam");
                camBtnCmd.Add("name", "cam.button.cmd" + buttonIndex);
                camBtnCmd.Add("type", LIST_PARAMETER_TYPE);
                IList<IDictionary<string, object>> camBtnCmdList = new List<IDictionary<string, object>>();

                IDictionary<string, object> camBtnCmdNone = new Dictionary<string, object>();
                camBtnCmdNone.Add("value", "none");
                camBtnCmdNone.Add("name", "cam.button.cmd.none");
                camBtnCmdList.Add(camBtnCmdNone);

                IDictionary<string, object> camBtnCmdSet = new Dictionary<string, object>();
                camBtnCmdSet.Add("value", "set");
                camBtnCmdSet.Add("name", "cam.button.cmd.set");
                camBtnCmdList.Add(camBtnCmdSet);

                IDictionary<string, object> camBtnCmdToggle = new Dictionary<string, object>();
                camBtnCmdToggle.Add("value", "toggle");
                camBtnCmdToggle.Add("name", "cam.button.cmd.toggle");
                camBtnCmdList.Add(camBtnCmdToggle);

                // The option list is stored under the key LIST_PARAMETER_TYPE, the same constant
                // that serves as the type value.
                camBtnCmd.Add(LIST_PARAMETER_TYPE, camBtnCmdList);
                m_parameterInfo.Add(camBtnCmd);

                IDictionary<string, object> camBtnText = new Dictionary<string, object>();
                camBtnText.Add("key", "text" + buttonIndex);
                camBtnText.Add("instance", "cam");
                // The text and data entries point at cmdN with optionfun neq and optionref none.
                // This matches CreateProjectData, which writes no cmd element for a button whose
                // command is none.
                camBtnText.Add("option", "cmd" + buttonIndex);
                camBtnText.Add("optionfun", "neq");
                camBtnText.Add("optionref", "none");
                camBtnText.Add("name", "cam.button.name" + buttonIndex);
                camBtnText.Add("type", INLINE_TEXT_PARAMETER_TYPE);
                camBtnText.Add("max", 255);
                m_parameterInfo.Add(camBtnText);

                IDictionary<string, object> camBtnTag = new Dictionary<string, object>();
                camBtnTag.Add("key", "data" + buttonIndex);
                camBtnTag.Add("instance", "cam");
                camBtnTag.Add("option", "cmd" + buttonIndex);
                camBtnTag.Add("optionfun", "neq");
                camBtnTag.Add("optionref", "none");
                camBtnTag.Add("name", "cam.button.data" + buttonIndex);
                camBtnTag.Add("type", INPUT_PARAMETER_TYPE);
                m_parameterInfo.Add(camBtnTag);
            }
        }

        public override string GetPluginID()
        {
            return PLUGIN_ID;
        }

        public override IList<IDictionary<string, object>> GetParameterInfo()
        {
            return m_parameterInfo;
        }

        /// <summary>
        /// Returns null when there is no usable cam list. Each list element must be an IDictionary.
        /// A missing titel, url or refresh throws KeyNotFoundException out of the method, while a
        /// missing button key only drops that button.
        /// </summary>
        public override byte[] CreateProjectData(IDictionary<string, object> configuration)
        {
            object cameraList;

            if (!configuration.TryGetValue("cam", out cameraList) || !(cameraList is List<object>))
            {
                return null;
            }

            XElement projectNode = new XElement("project");
            XElement camNode;

            foreach (IDictionary<string, object> item in (List<object>)cameraList)
            {
                camNode = new XElement("cam",
                    new XAttribute("titel", item["titel"]),
                    new XAttribute("url", item["url"]),
                    new XAttribute("refresh", item["refresh"]));

                bool btnAvailable = false;

                // The try sits inside the loop, so a KeyNotFoundException skips just this button
                // and the loop goes on with the next index.
                for (int buttonIndex = 0; buttonIndex < BUTTON_COUNT; buttonIndex++)
                {
                    try
                    {
                        object btnCmd = item["cmd" + buttonIndex];
                        object btnTag = item["data" + buttonIndex];

                        // Checked before any attribute is built, so a button set to none needs no
                        // textN key. Its cmdN and dataN keys must still exist, or the button is
                        // skipped by the catch.
                        if (btnCmd.Equals("none"))
                        {
                            continue;
                        }

                        // pos is one-based: buttonIndex 0 gives pos 1 and 5 gives pos 6. value is
                        // always 1, and tag is whatever PluginManager.GetKObject returns for the
                        // dataN text.
                        camNode.Add(new XElement("cmd",
                            new XAttribute("pos", buttonIndex + 1),
                            new XAttribute("op", btnCmd),
                            new XAttribute("text", item["text" + buttonIndex]),
                            new XAttribute("value", 1),
                            new XAttribute("tag", PluginManager.GetKObject(item["data" + buttonIndex].ToString()))));

                        btnAvailable = true;
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                }

                // Written after the loop because it depends on it: if all six buttons are none or
                // skipped, buttons is 0, otherwise 1.
                camNode.Add(new XAttribute("buttons", btnAvailable ? "1" : "0"));

                projectNode.Add(camNode);
            }

            // DisableFormatting keeps the XML on one line without indentation;
            // Encoding.UTF8.GetBytes adds no byte order mark.
            return Encoding.UTF8.GetBytes(projectNode.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// The host gets the given bounds directly. The canvas instead follows the main canvas
        /// size, moved up 40 and made 40 taller, so its bottom edge stays level with the main
        /// canvas bottom. For example, a main height of 560 gives top -40 and height 600.
        /// </summary>
        public override void SetCanvasPositionAndSize(PluginInstance pluginInstance, Canvas canvas, int x, int y, int width, int height)
        {
            var pluginHost = MainForm.GetInstance().GetPluginHost();

            pluginHost.Left = x;
            pluginHost.Top = y;
            pluginHost.Width = width;
            pluginHost.Height = height;

            var mainCanvas = MainForm.GetInstance().GetPluginParentCanvas();

            Canvas.SetTop(canvas, -40);
            canvas.Width = mainCanvas.Width;
            canvas.Height = mainCanvas.Height + 40;
            pluginHost.Update();

            if (canvas.Children.Count > 0)
            {
                // The first child must be a Canvas; otherwise the cast throws.
                Canvas inner = (Canvas)canvas.Children[0];

                // Registers only while this inner canvas has no listener and only after it has a
                // child, which is cast to Image.
                if (inner.Children.Count > 0 && m_layoutUpdatedListenerRegistered != inner)
                {
                    m_layoutUpdatedListenerRegistered = inner;

                    Image camImage = (Image)inner.Children[0];
                    // Turned off so the image, which is later moved down 50 and scaled, is not
                    // clipped at the inner canvas edges.
                    inner.ClipToBounds = false;

                    // A one-element array holds the handler so the lambda can read its own
                    // delegate and unsubscribe itself.
                    EventHandler[] eventHandler = new EventHandler[1];
                    eventHandler[0] = (sender, e) =>
                    {
                        if (camImage.IsVisible)
                        {
                            Canvas.SetTop(camImage, 50);

                            // a = d / (d + 40) with d the enlarged canvas height: with a height of
                            // 600, a = 600 / 640 = 0.9375. The translate moves the image right by
                            // half the width lost, so an 800-wide image shifts (1 - 0.9375) * 800
                            // / 2 = 25 and stays centered.
                            double d = canvas.Height;
                            double a = d / (d + 40);

                            Matrix matrix = new Matrix();
                            matrix.Scale(a, a);
                            matrix.Translate((1 - a) * camImage.ActualWidth / 2, 0);

                            // Compared first, so a new MatrixTransform is assigned only when the
                            // matrix differs, not on every LayoutUpdated pass.
                            if (!camImage.RenderTransform.Value.Equals(matrix))
                            {
                                camImage.RenderTransform = new MatrixTransform(matrix);
                            }
                        }
                        else
                        {
                            // Once the image is hidden the handler removes itself, and it is
                            // registered again on the next call, for this inner canvas too.
                            pluginHost.Child.LayoutUpdated -= eventHandler[0];
                            // Cleared only if the field still names this canvas, so a listener
                            // registered in the meantime for another inner canvas keeps its entry.
                            if (m_layoutUpdatedListenerRegistered == inner)
                            {
                                m_layoutUpdatedListenerRegistered = null;
                            }
                        }
                    };

                    // Hooked to the host's child rather than to the image, so it runs on each
                    // layout pass of that child.
                    pluginHost.Child.LayoutUpdated += eventHandler[0];
                }
            }
        }
    }
}
