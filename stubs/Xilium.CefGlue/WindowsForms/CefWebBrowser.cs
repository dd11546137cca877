// Stands in for Xilium.CefGlue.WindowsForms.CefWebBrowser, the browser control: it loads each document through the
// client's request handler (or a plain HTTP(S) fetch), shows the document's text in a read-only text box, and
// raises LoadStarted, TitleChanged and LoadEnd. It runs no JavaScript (see CefFrame.ExecuteJavaScript).
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Xilium.CefGlue.WindowsForms {
    public class CefWebBrowser : Control {

        internal const int TIMEOUT = 30000;
        private const int MAX_REDIRECTS = 20;
        private static readonly Regex TITLE = new Regex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex HIDDEN = new Regex("<(head|script|style)\\b.*?</\\1\\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex TAG = new Regex("<[^>]*>");

        private readonly RichTextBox m_view = new RichTextBox();
        private readonly CefThread m_loader = new CefThread("CefLoader");
        private readonly CefBrowser m_browser;
        private readonly Lazy<CefWebClient> m_client;
        private readonly float m_fontSize;
        private bool m_started;
        private string m_source = "";

        public CefWebBrowser() {
            m_browser = new CefBrowser(this);
            m_client = new Lazy<CefWebClient>(CreateWebClient);
            m_view.ReadOnly = true;
            m_view.ScrollBars = RichTextBoxScrollBars.Vertical;
            m_view.Dock = DockStyle.Fill;
            m_view.KeyDown += OnViewKeyDown;
            m_view.ContextMenuStrip = new ContextMenuStrip();
            m_view.ContextMenuStrip.Items.Add("Copy", null, delegate (object sender, EventArgs e) { m_view.Copy(); });
            m_view.ContextMenuStrip.Opening += OnContextMenuOpening;
            m_fontSize = m_view.Font.Size;
            Controls.Add(m_view);
        }

        public string StartUrl { get; set; }

        /// <summary>
        /// Never read by this stub, whereas CefGlue passes these settings to the browser it
        /// creates.
        /// </summary>
        public CefBrowserSettings BrowserSettings { get; set; }

        public CefBrowser Browser {
            get { return m_browser; }
        }

        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<BeforePopupEventArgs> BeforePopup;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<LoadStartEventArgs> LoadStarted;
        public event EventHandler<LoadEndEventArgs> LoadEnd;

        protected virtual CefWebClient CreateWebClient() {
            return new CefWebClient(this);
        }

        internal CefWebClient Client {
            get { return m_client.Value; }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (!m_started && StartUrl != null) {
                m_started = true;
                Navigate(StartUrl);
            }
        }

        protected override void OnEnter(EventArgs e) {
            base.OnEnter(e);
            // The focus handler is only fetched and none of its callbacks run, whereas CEF calls
            // OnSetFocus and OnGotFocus.
            Client.GetFocusHandler();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                m_loader.Stop();
            }
            base.Dispose(disposing);
        }

        internal void Navigate(string url) {
            m_loader.Post(() => Load(url));
        }

        /// <summary>
        /// Fetches the document, then commits it: the renderer gets a new context, LoadStarted, the text is shown,
        /// TitleChanged (the title or else the URL) and LoadEnd. A failed fetch shows its error as the document.
        /// </summary>
        private void Load(string url) {
            string text;
            try {
                byte[] document = Fetch(ref url);
                if (document == null) {
                    return;
                }
                // Always decoded as UTF-8 here, whatever charset the response declares, unlike
                // Chromium.
                text = Encoding.UTF8.GetString(document);
            } catch (Exception e) {
                text = url + ": " + e.Message;
            }
            m_browser.GetMainFrame().Commit(url);
            if (LoadStarted != null) {
                LoadStarted(this, new LoadStartEventArgs());
            }
            m_source = text;
            string shown = WebUtility.HtmlDecode(TAG.Replace(HIDDEN.Replace(text, ""), ""));
            shown = Regex.Replace(Regex.Replace(shown, "[ \\t]+", " "), "\\s*\\n\\s*", "\r\n").Trim();
            OnView(() => m_view.Text = shown);
            Match title = TITLE.Match(text);
            if (TitleChanged != null) {
                TitleChanged(this, new TitleChangedEventArgs(title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : url));
            }
            if (LoadEnd != null) {
                LoadEnd(this, new LoadEndEventArgs());
            }
        }

        /// <summary>
        /// Asks the request handler as a browser does (OnBeforeBrowse, OnBeforeResourceLoad, GetResourceHandler),
        /// fetches over HTTP(S) when no resource handler answers, and follows redirects. Null when canceled.
        /// </summary>
        private byte[] Fetch(ref string url) {
            CefRequestHandler handler = Client.GetRequestHandler();
            CefFrame frame = m_browser.GetMainFrame();
            for (int redirects = 0; ; redirects++) {
                CefRequest request = new CefRequest(url);
                CefResponse response = new CefResponse();
                CefResourceHandler resourceHandler = null;
                if (handler != null) {
                    if (handler.OnBeforeBrowse(m_browser, frame, request, redirects > 0)) {
                        return null;
                    }
                    CefRequestCallback callback = new CefRequestCallback();
                    CefReturnValue r = handler.OnBeforeResourceLoad(m_browser, frame, request, callback);
                    if (r == CefReturnValue.Cancel || (r == CefReturnValue.ContinueAsync && !callback.Wait())) {
                        return null;
                    }
                    resourceHandler = handler.GetResourceHandler(m_browser, frame, request);
                }
                string redirectUrl;
                byte[] body = resourceHandler != null ? resourceHandler.Read(request, response, out redirectUrl) : HttpFetch(request, response, out redirectUrl);
                url = request.Url;
                if (string.IsNullOrEmpty(redirectUrl) || redirects == MAX_REDIRECTS) {
                    return body;
                }
                if (handler != null) {
                    handler.OnResourceRedirect(m_browser, frame, request, response, ref redirectUrl);
                }
                url = redirectUrl;
            }
        }

        private static byte[] HttpFetch(CefRequest request, CefResponse response, out string redirectUrl) {
            WebRequest web = WebRequest.Create(request.Url);
            web.Timeout = TIMEOUT;
            HttpWebRequest http = web as HttpWebRequest;
            if (http != null) {
                http.AllowAutoRedirect = false;
                http.CookieContainer = CefCookieManager.GetGlobal(null).Cookies;
            }
            WebResponse r;
            try {
                r = web.GetResponse();
            } catch (WebException e) {
                if (e.Response == null) {
                    throw;
                }
                r = e.Response;
            }
            using (r) {
                HttpWebResponse h = r as HttpWebResponse;
                response.MimeType = r.ContentType;
                response.Status = h == null ? 200 : (int)h.StatusCode;
                response.StatusText = h == null ? "OK" : h.StatusDescription;
                string location = h == null ? null : h.Headers["Location"];
                redirectUrl = (response.Status / 100 == 3 && location != null) ? new Uri(h.ResponseUri, location).AbsoluteUri : null;
                MemoryStream ms = new MemoryStream();
                r.GetResponseStream().CopyTo(ms);
                CefCookieManager.GetGlobal(null).Save();
                return ms.ToArray();
            }
        }

        private void OnView(Action action) {
            if (IsHandleCreated && !IsDisposed) {
                BeginInvoke(action);
            }
        }

        private void OnViewKeyDown(object sender, KeyEventArgs e) {
            CefKeyboardHandler handler = Client.GetKeyboardHandler();
            if (handler == null) {
                return;
            }
            CefEventFlags modifiers = (e.Shift ? CefEventFlags.ShiftDown : 0) | (e.Control ? CefEventFlags.ControlDown : 0) | (e.Alt ? CefEventFlags.AltDown : 0);
            bool isKeyboardShortcut;
            try {
                // Only raw key-down events reach the handler, and only through OnPreKeyEvent; CEF
                // also delivers key-up and char events and follows with OnKeyEvent.
                e.Handled = handler.OnPreKeyEvent(m_browser, new CefKeyEvent(CefKeyEventType.RawKeyDown, modifiers, e.KeyValue), IntPtr.Zero, out isKeyboardShortcut);
            } catch (Exception ex) {
                Console.Error.WriteLine("Keyboard handler failed: " + ex);
            }
        }

        /// <summary>
        /// The context menu handler sees the menu first; a cleared menu is not shown.
        /// </summary>
        private void OnContextMenuOpening(object sender, CancelEventArgs e) {
            CefMenuModel model = new CefMenuModel(m_view.ContextMenuStrip.Items.Count);
            CefContextMenuHandler handler = Client.GetContextMenuHandler();
            if (handler != null) {
                handler.OnBeforeContextMenu(m_browser, m_browser.GetMainFrame(), new CefContextMenuParams(), model);
            }
            // Only the model's count is read back, so the strip keeps its items, and choosing one
            // runs its own click handler rather than reaching OnContextMenuCommand as it would in
            // CEF.
            e.Cancel = model.Count == 0;
        }

        internal void SetZoomLevel(double zoomLevel) {
            if (!double.IsNaN(zoomLevel) && !double.IsInfinity(zoomLevel)) {
                OnView(() => m_view.Font = new Font(m_view.Font.FontFamily, (float)(m_fontSize * Math.Pow(1.2, zoomLevel))));
            }
        }

        internal void FocusView() {
            OnView(() => m_view.Focus());
        }

        internal void ShowSource(string title) {
            OnView(() => {
                Form form = new Form();
                form.Text = title;
                TextBox source = new TextBox();
                source.Multiline = true;
                source.ReadOnly = true;
                source.ScrollBars = ScrollBars.Both;
                source.Dock = DockStyle.Fill;
                source.Text = m_source.Replace("\r\n", "\n").Replace("\n", "\r\n");
                form.Controls.Add(source);
                form.Show();
            });
        }
    }

    public sealed class TitleChangedEventArgs : EventArgs {

        internal TitleChangedEventArgs(string title) {
            Title = title;
        }

        public string Title { get; private set; }
    }

    /// <summary>
    /// Never raised: there are no scripts to open popups.
    /// </summary>
    public sealed class BeforePopupEventArgs : EventArgs {
        public string TargetUrl { get; private set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Never raised: there is no script console.
    /// </summary>
    public sealed class ConsoleMessageEventArgs : EventArgs {
        public string Message { get; private set; }
        public string Source { get; private set; }
        public int Line { get; private set; }
    }

    /// <summary>
    /// Empty in this stub, whereas CefGlue's load-start arguments name the frame.
    /// </summary>
    public sealed class LoadStartEventArgs : EventArgs {
    }

    /// <summary>
    /// Likewise empty, whereas CefGlue's arguments give the frame and the HTTP status code.
    /// </summary>
    public sealed class LoadEndEventArgs : EventArgs {
    }
}
