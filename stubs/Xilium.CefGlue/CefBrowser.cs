// Stands in for Xilium.CefGlue's browser objects (CefBrowser, CefFrame, CefBrowserHost, CefWindowInfo, CefPoint):
// one browser with one main frame per CefWebBrowser control.
using System;
using System.Threading;
using Xilium.CefGlue.WindowsForms;

namespace Xilium.CefGlue {
    public sealed class CefBrowser {

        private static int s_lastIdentifier;
        private static CefBrowser s_first;

        private readonly CefWebBrowser m_control;
        private readonly CefFrame m_frame;
        private readonly CefBrowserHost m_host;

        internal CefBrowser(CefWebBrowser control) {
            m_control = control;
            Identifier = Interlocked.Increment(ref s_lastIdentifier);
            m_frame = new CefFrame(this, control, Identifier);
            m_host = new CefBrowserHost(control);
            Interlocked.CompareExchange(ref s_first, this, null);
        }

        /// <summary>
        /// The first browser made (the main window's): standard input's page calls go to its document.
        /// </summary>
        internal static CefBrowser First {
            get { return s_first; }
        }

        public int Identifier { get; private set; }

        public CefFrame GetMainFrame() {
            return m_frame;
        }

        public long[] GetFrameIdentifiers() {
            return new long[] { m_frame.Identifier };
        }

        public CefFrame GetFrame(long identifier) {
            return identifier == m_frame.Identifier ? m_frame : null;
        }

        public CefBrowserHost GetHost() {
            return m_host;
        }

        public void Reload() {
            if (m_frame.Url != null) {
                m_control.Navigate(m_frame.Url);
            }
        }

        public void ReloadIgnoreCache() {
            Reload();
        }

        /// <summary>
        /// Delivers the message on the other side's thread: the renderer's to the application's render process
        /// handler, the browser's to the control's client.
        /// </summary>
        public bool SendProcessMessage(CefProcessId target, CefProcessMessage message) {
            if (target == CefProcessId.Renderer) {
                CefRuntime.Renderer.Post(() => {
                    if (CefRuntime.RenderProcessHandler != null) {
                        CefRuntime.RenderProcessHandler.OnProcessMessageReceived(this, CefProcessId.Browser, message);
                    }
                });
            } else {
                CefRuntime.BrowserIO.Post(() => m_control.Client.OnProcessMessageReceived(this, CefProcessId.Renderer, message));
            }
            return true;
        }
    }

    public sealed class CefFrame {

        private readonly CefBrowser m_browser;
        private readonly CefWebBrowser m_control;

        internal CefFrame(CefBrowser browser, CefWebBrowser control, long identifier) {
            m_browser = browser;
            m_control = control;
            Identifier = identifier;
        }

        public long Identifier { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// The current document's context; set on the renderer thread.
        /// </summary>
        internal CefV8Context V8Context { get; private set; }

        /// <summary>
        /// There is no script engine: the script is written to standard output as one line.
        /// </summary>
        public void ExecuteJavaScript(string code, string url, int line) {
            Console.Out.WriteLine(code.Replace("\r", "").Replace('\n', ' '));
        }

        public void LoadUrl(string url) {
            m_control.Navigate(url);
        }

        /// <summary>
        /// A new document replaces the old one: the renderer gets a fresh context for it.
        /// </summary>
        internal void Commit(string url) {
            Url = url;
            CefRuntime.Renderer.Post(() => {
                V8Context = new CefV8Context(this);
                if (CefRuntime.RenderProcessHandler != null) {
                    CefRuntime.RenderProcessHandler.OnContextCreated(m_browser, this, V8Context);
                }
            });
        }
    }

    public sealed class CefBrowserHost {

        private readonly CefWebBrowser m_control;

        internal CefBrowserHost(CefWebBrowser control) {
            m_control = control;
        }

        public void SetZoomLevel(double zoomLevel) {
            m_control.SetZoomLevel(zoomLevel);
        }

        public void SetFocus(bool focus) {
            if (focus) {
                m_control.FocusView();
            }
        }

        /// <summary>
        /// Shows the current document's source in a window of its own.
        /// </summary>
        public void ShowDevTools(CefWindowInfo windowInfo, CefWebClient client, CefBrowserSettings settings, CefPoint inspectElementAt) {
            m_control.ShowSource(windowInfo.Name);
        }
    }

    public sealed class CefWindowInfo {

        private CefWindowInfo() {
        }

        public static CefWindowInfo Create() {
            return new CefWindowInfo();
        }

        public string Name { get; private set; }

        public void SetAsPopup(IntPtr parentHandle, string name) {
            Name = name;
        }
    }

    public struct CefPoint {

        public CefPoint(int x, int y) {
            X = x;
            Y = y;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
    }
}
