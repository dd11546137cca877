/*
 * Shows a web page in a plugin quad by hosting a CefGlue Chromium control in a WPF canvas.
 * onProjectData supplies the URL and zoom scale, run supplies the canvas, and show builds the
 * browser, so show needs both earlier calls. While the browser is shown, focus gained by the
 * application's WebBrowser is handed to this browser on the main form's thread. Process messages
 * from the page switch the plugin keyboard on or off.
 */
using fastJSON;
using hs_client_framework;
using System;
using System.Globalization;
using System.Text;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using WebBrowser = ENetClient.Visualisation.WebBrowser;

namespace ENetClient.Plugins.Hardcoded.Browser
{
    public class BrowserQuadContent : IQuadContent
    {
        private string m_url;
        private double m_scale;

        private Canvas m_display;

        private ClientBrowser m_browser;

        private WindowsFormsHost m_host;

        private WebBrowser.FocusHandler m_focusHandler;

        public BrowserQuadContent()
        {
            // The same delegate instance is kept so the handler added in show can be removed in
            // clear.
            m_focusHandler = LostFocus;
        }

        public int _id { get; set; }
        public string _title { get; set; }

        public void init(int _id, string _title)
        {
            this._id = _id;
            this._title = _title;
        }

        /// <summary>
        /// Project data is UTF-8 text "url [scale]", the scale with a decimal point; a missing or
        /// unparsable scale falls back to 1.0, and with no space the whole text is the URL.
        /// </summary>
        public void onProjectData(byte[] _data)
        {
            string[] dataParts = Encoding.UTF8.GetString(_data).Split(' ');
            m_url = dataParts[0];
            m_scale = 1.0;
            if (dataParts.Length > 1)
            {
                if (!double.TryParse(dataParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out m_scale))
                    m_scale = 1.0;
            }
        }

        public void onUserDefData(byte[] _data)
        {
        }

        public void onDesignData(byte[] _data)
        {
        }

        public void run(Canvas _display)
        {
            m_display = _display;
        }

        public void show(int _pos)
        {
            WindowsFormsHost host = new WindowsFormsHost();
            m_browser = new ClientBrowser();
            m_browser.BeforePopup += (object sender, BeforePopupEventArgs e) =>
            {
                // Suppresses every popup window.
                e.Handled = true;
            };

            m_browser.StartUrl = m_url;
            host.Child = m_browser;
            // Fixed size of 1024 by 480, placed 40 units below the canvas top.
            host.Width = 1024;
            Canvas.SetTop(host, 40);
            host.Height = 480;
            m_display.Children.Add(host);
            m_host = host;

            // While shown, focus gained by the application's WebBrowser triggers LostFocus, which
            // moves focus to this browser.
            WebBrowser.GotFocus += m_focusHandler;

            m_browser.LoadStarted += (object sender, LoadStartEventArgs e) =>
            {
                // Chromium zoom factors are powers of 1.2, so the level is the base-1.2 logarithm
                // of the scale: 1.44 gives level 2, and 1.0 gives 0. The zoom is applied again at
                // every load start.
                double zoomLevel = Math.Log(m_scale, 1.2);
                m_browser.Browser.GetHost().SetZoomLevel(zoomLevel);
            };
        }

        /// <summary>
        /// Undoes show: unhooks focus, hides the plugin keyboard, removes the host and frees the
        /// browser and the host.
        /// </summary>
        public void clear()
        {
            WebBrowser.GotFocus -= m_focusHandler;

            WebBrowser.GetInstance().GetJSPluginManager().setPluginKeyboardVisibility(false);

            // Removes every child of the canvas, not only the host added in show.
            m_display.Children.Clear();
            m_browser.Dispose();
            m_browser = null;
            m_host.Dispose();
            m_host = null;
        }

        public void onBroadcast(string _key, string _value)
        {
        }

        public void onAbortAction()
        {
        }

        public void onHaltPlugin()
        {
        }

        public void onSetConfigState(bool _state)
        {
        }

        public delegate void LostFocusHandler();

        private void LostFocus()
        {
            // Invoke runs LostFocusSafe on the main form's thread and waits for it to finish.
            MainForm.GetInstance().Invoke(new LostFocusHandler(LostFocusSafe));
        }

        private void LostFocusSafe()
        {
            // Relies on show having run; clear unhooks this handler before m_browser is set to
            // null.
            m_browser.Browser.GetHost().SetFocus(true);
        }

        private class ClientBrowser : CefWebBrowser
        {
            protected override CefWebClient CreateWebClient()
            {
                return new Client(this);
            }
        }

        private class Client : CefWebClient
        {
            private ContextMenuHandler m_contextMenuHandler = new ContextMenuHandler();

            public Client(CefWebBrowser core) : base(core)
            {
            }

            protected override CefContextMenuHandler GetContextMenuHandler()
            {
                return m_contextMenuHandler;
            }

            protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
            {
                // The message name must be the JSON literal true or false, which sets the plugin
                // keyboard's visibility. Returning true marks the message as handled.
                bool state = (bool)JSON.Instance.Parse(message.Name);
                WebBrowser.GetInstance().GetJSPluginManager().setPluginKeyboardVisibility(state);
                return true;
            }
        }

        private class ContextMenuHandler : CefContextMenuHandler
        {
            protected override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
            {
                // Leaves the menu empty, so right-clicking shows no context menu.
                model.Clear();
            }
        }
    }
}
