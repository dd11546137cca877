/*
 * Keeps the client's single window, created once on first request, 1024×768 or borderless and
 * maximized when full screen is configured, and passes each activation change on to
 * CQuadEnvironment._item.setForeground. CreatePluginHosts must run before any of the canvas
 * accessors. They all go through GetPluginHosts, and while m_pluginHosts is still null the field
 * access on it throws. Plug-in canvases are added to and removed from the lower host's parent
 * canvas. The upper host holds the framework canvas, which becomes
 * CQuadEnvironment._item.mainCanvas. A user close is refused unless the configuration allows it or
 * the interceptor has been switched off, and an accepted close is recorded for IsClosingOrClosed.
 */
using ENetClient.Plugins;
using ENetClient.Settings;
using hs_client_framework;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace ENetClient
{
    /// <summary>
    /// The client's only window: the browser fills it, and the plug-in hosts lie over the browser.
    /// Plug-in calls are marshalled onto this form's thread through the nested delegates.
    /// </summary>
    public class MainForm : Form
    {
        public delegate void RunHaltReal();
        public delegate void AddRemoveCanvasCallBack(Canvas canvas);
        public delegate Canvas CreateCanvasCallBack();
        public delegate IQuadContent CreateInstanceReal(Type type);
        public delegate void InitReal(int id, string title);
        public delegate void OnDataReal(byte[] data);
        public delegate void ShowHideReal();
        public delegate void CanvasXYWHCallBack(PluginInstance pluginInstance, Canvas canvas, int x, int y, int width, int height);
        public delegate void ReceiveBroadcastReal(string key, string value);
        public delegate void SetConfigurationStateReal(bool state);
        public delegate void CloseCallBack();
        public delegate void TitleCallBack(string title);
        public delegate void SendKeysCallBack(string data);

        private static MainForm m_instance = null;

        /// <summary>
        /// Synchronized on a static method locks on the type, so two threads asking at once still
        /// share one form, built on whichever thread got there first.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static MainForm GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new MainForm();
            }
            return m_instance;
        }

        /// <summary>
        /// Once cleared, OnFormClosing no longer cancels any close, whatever the configuration
        /// says.
        /// </summary>
        private bool m_closeInterceptorEnabled = true;
        /// <summary>
        /// Set only after OnFormClosing has let a close go ahead; a refused close leaves it false.
        /// </summary>
        private bool m_closing;
        // A PluginHosts, created at start by CreatePluginHosts; typed object so that this form also
        // loads where WPF is missing.
        private object m_pluginHosts;

        private MainForm()
        {
            Configuration configuration = Configuration.GetInstance();
            BackColor = Color.Black;
            ClientSize = new Size(1024, 768);
            // Full screen overrides CanResize, because the border chosen here is replaced by None
            // just below.
            FormBorderStyle = configuration.CanResize() ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            if (configuration.IsFullScreenEnabled())
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            Activated += delegate { CQuadEnvironment._item.setForeground(true); };
            Deactivate += delegate { CQuadEnvironment._item.setForeground(false); };
        }

        public void SetTitle(string title)
        {
            Text = title;
        }

        public void SendKeyData(string data)
        {
            // SendKeys delivers to whichever window is active, which need not be this form.
            SendKeys.Send(data);
        }

        public void DisableCloseInterceptor()
        {
            m_closeInterceptorEnabled = false;
        }

        public bool IsClosingOrClosed()
        {
            // IsDisposed also covers a form that was disposed without OnFormClosing ever accepting
            // a close.
            return m_closing || IsDisposed;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The user may close the window only where the configuration allows it.
            if (m_closeInterceptorEnabled && e.CloseReason == CloseReason.UserClosing && !Configuration.GetInstance().CanClose())
            {
                // Returning before base means FormClosing handlers never see a refused close and
                // m_closing stays false.
                e.Cancel = true;
                return;
            }
            m_closing = true;
            base.OnFormClosing(e);
        }

        public ElementHost GetPluginHost()
        {
            return GetPluginHosts().m_pluginHost;
        }

        public ElementHost GetPluginFrameworkHost()
        {
            return GetPluginHosts().m_pluginFrameworkHost;
        }

        public Canvas GetPluginParentCanvas()
        {
            // Child is always the Canvas that CreateHost set, so the cast holds.
            return (Canvas)GetPluginHosts().m_pluginHost.Child;
        }

        public Canvas GetPluginFrameworkParentCanvas()
        {
            return (Canvas)GetPluginHosts().m_pluginFrameworkHost.Child;
        }

        public Canvas GetPluginFrameworkCanvas()
        {
            return GetPluginHosts().m_pluginFrameworkCanvas;
        }

        public Canvas CreateCanvas()
        {
            return new Canvas();
        }

        public void AddCanvas(Canvas canvas)
        {
            GetPluginParentCanvas().Children.Add(canvas);
        }

        public void RemoveCanvas(Canvas canvas)
        {
            GetPluginParentCanvas().Children.Remove(canvas);
        }

        public void DisposeCanvas(Canvas canvas)
        {
            RemoveCanvas(canvas);
            // Clearing after removal detaches the canvas's elements, so they can be given another
            // WPF parent; an element may have only one.
            canvas.Children.Clear();
        }

        /// <summary>
        /// Creates the plug-in hosts on this form's thread, before any plug-in runs.
        /// </summary>
        public void CreatePluginHosts()
        {
            m_pluginHosts = new PluginHosts(this);
        }

        private PluginHosts GetPluginHosts()
        {
            return (PluginHosts)m_pluginHosts;
        }

        /// <summary>
        /// Two hosts over the browser: one for the plug-in canvases, one above it for the
        /// framework (popups, keyboard). Each host's parent canvas takes the host's size.
        /// </summary>
        private class PluginHosts
        {
            internal readonly ElementHost m_pluginHost;
            internal readonly ElementHost m_pluginFrameworkHost;
            /// <summary>
            /// Lies inside the framework host's parent canvas; unlike that parent, it is not
            /// resized by the SizeChanged handler.
            /// </summary>
            internal readonly Canvas m_pluginFrameworkCanvas = new Canvas();

            internal PluginHosts(Form form)
            {
                m_pluginHost = CreateHost(form);
                // CreateHost brings each new host to the front, so this second host lies above the
                // plug-in host, and both lie above controls already on the form.
                m_pluginFrameworkHost = CreateHost(form);
                ((Canvas)m_pluginFrameworkHost.Child).Children.Add(m_pluginFrameworkCanvas);
                // This is the main canvas that CTastatur.show docks the keyboard on.
                CQuadEnvironment._item.mainCanvas = m_pluginFrameworkCanvas;
            }

            private static ElementHost CreateHost(Form form)
            {
                Canvas parentCanvas = new Canvas();
                ElementHost host = new ElementHost();
                host.Child = parentCanvas;
                // Hosts start hidden, so they cover nothing until they are made visible.
                host.Visible = false;
                // The host's size is copied unchanged into the canvas, so a host 1024 wide gives
                // its parent canvas Width 1024.
                host.SizeChanged += delegate
                {
                    parentCanvas.Width = host.Width;
                    parentCanvas.Height = host.Height;
                };
                form.Controls.Add(host);
                host.BringToFront();
                return host;
            }
        }
    }
}
