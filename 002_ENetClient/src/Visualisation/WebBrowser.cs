using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ENetClient;
using ENetClient.Communication.Http;
using ENetClient.Environment;
using ENetClient.Logging;
using ENetClient.Plugins;
using ENetClient.Plugins.Parameters;
using ENetClient.Settings;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;

namespace ENetClient.Visualisation {
    public class WebBrowser {

        /// <summary>
        /// The only common name accepted in a server certificate, both by the .NET validation
        /// callback in the constructor and by RequestHandler.OnCertificateError.
        /// </summary>
        private const string CERTIFICATE_CN = "eNetServer";
        private const string FORMAT_TIME = "yyyy-MM-dd-HH-mm-ss";
        /// <summary>
        /// The {time} placeholder is replaced with the start time in FORMAT_TIME, so each start of
        /// the client writes its own CEF log file, named to the second.
        /// </summary>
        private const string BROWSER_LOG_FILE_NAME_TEMPLATE = "{time}_browser-log.txt";
        private const string WEBGUI_VERSION_REGEX = "/([0-9]+\\.){3}[0-9]+/";
        /// <summary>
        /// Milliseconds passed to NamedPipeClientStream.Connect, so a renderer pipe gets 10 seconds
        /// to accept the connection.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 10000;
        private const bool SERVE_LOCAL_WEB_FILES = true;

        /// <summary>
        /// Two loggers: one for the browser's own events and one for messages that pages write to
        /// their JavaScript console.
        /// </summary>
        private static Logger LOG = LoggerFactory.GetLogger("web.browser");
        private static Logger LOG_CONSOLE = LoggerFactory.GetLogger("web.browser.console");

        /// <summary>
        /// The constructor sets this as its first step, so GetInstance calls from the nested
        /// handlers reach the instance under construction and never create a second one.
        /// </summary>
        private static WebBrowser m_instance = null;

        public delegate void FocusHandler();

        /// <summary>
        /// Raised by Client.GetFocusHandler each time CEF asks for a focus handler, which is not
        /// the same as each real focus change.
        /// </summary>
        public static event FocusHandler GotFocus;

        /// <summary>
        /// Synchronized locks on the type, so concurrent first callers create only one browser; the
        /// new expression's result is dropped because the constructor stores itself in m_instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static WebBrowser GetInstance() {
            if (m_instance == null) {
                new WebBrowser();
            }
            return m_instance;
        }

        private ClientBrowser m_webBrowser;

        /// <summary>
        /// Replaced with fresh objects in the LoadStarted handler on every load, and read by Client
        /// when it dispatches calls, so they are null until the first load starts.
        /// </summary>
        private JsC9c m_c9c;
        private JsENetBoxManager m_eNetBoxManager;
        private JsPluginManager m_jsPluginManager;

        private string m_eNetBoxIPAddress;

        private bool m_overridingEnabled;
        /// <summary>
        /// Written by OnBeforeResourceLoad for every request that has a scheme, so it reflects the
        /// most recent such request, which is not always the main frame.
        /// </summary>
        private bool m_isLocalContent;
        /// <summary>
        /// Error details for the page that reports content errors; OnBeforeBrowse sets the URL and
        /// status, and ResetContentError clears all three.
        /// </summary>
        private string m_contentErrorText;
        private int m_contentErrorStatus;
        private string m_contentErrorURL;

        /// <summary>
        /// Keyed by the exact request URL. RespondWith fills it and GetResourceHandler removes each
        /// entry the first time it is asked for it, so each prepared response serves one request
        /// only.
        /// </summary>
        private IDictionary<string, ResourceHandler> m_resourceHandlers = new Dictionary<string, ResourceHandler>();

        private RequestHandler m_requestHandler;
        private KeyboardHandler m_keyboardHandler;
        private ContextMenuHandler m_contextMenuHandler;

        /// <summary>
        /// Order matters here: CefRuntime.Initialize has to come before the cookie manager is used
        /// and before the browser control is created.
        /// </summary>
        private WebBrowser() {
            m_instance = this;

            Configuration configuration = Configuration.GetInstance();

            CefSettings s = new CefSettings();
            s.LogFile = System.IO.Path.Combine(configuration.GetLogPath(), BROWSER_LOG_FILE_NAME_TEMPLATE.Replace("{time}", DateTime.Now.ToString(FORMAT_TIME)));
            // CEF logs verbosely only in development mode with debug logging on; otherwise its log
            // is switched off.
            s.LogSeverity = (CommonUtils.InDevelopmentMode() && LoggerFactory.GetBaseLogger().CanLogDebug() ? CefLogSeverity.Verbose : CefLogSeverity.Disable);

            string cachePath = configuration.GetBrowserCachePath();
            // A null cache path leaves CEF's own default in place; the cookie path below follows
            // the same rule.
            if (cachePath != null) {
                s.CachePath = cachePath;
            }
            s.NoSandbox = true;
            // Opaque black in ARGB, matching the control's BackColor, so the area stays black
            // instead of flashing white before a page paints.
            s.BackgroundColor = new CefColor(0xFF000000);
            s.Locale = Configuration.GetInstance().GetLanguage();
            // With a multithreaded message loop CEF runs its own UI thread, so browser events
            // arrive off the WinForms thread; this is why TitleChanged goes through
            // mainForm.Invoke.
            s.MultiThreadedMessageLoop = true;
            s.SingleProcess = false;
            s.IgnoreCertificateErrors = false;

            CefRuntime.Initialize(new CefMainArgs(System.Environment.GetCommandLineArgs()), s, new App(), IntPtr.Zero);

            string cookiePath = configuration.GetBrowserCookiePath();
            if (cookiePath != null) {
                // The second argument, true, keeps session cookies in the store as well.
                CefCookieManager.GetGlobal(null).SetStoragePath(cookiePath, true, null);
            }

            // ServicePointManager's callback applies to the .NET connections of the whole process,
            // not to CEF's own requests, which go through OnCertificateError instead.
            if (configuration.IsHTTPSEnabled()) {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors) {
                    bool certOk = false;
                    // The subject is split on commas and each part on '='. A part counts only when
                    // it is exactly "CN" and the constant, so " CN=…" with a leading space, or a
                    // value that contains '=', is not accepted.
                    foreach (string subjectPart in certificate.Subject.Split(',')) {
                        string[] nameAndValue = subjectPart.Split('=');
                        if (nameAndValue.Length == 2 && "CN".Equals(nameAndValue[0]) && CERTIFICATE_CN.Equals(nameAndValue[1])) {
                            certOk = true;
                            break;
                        }
                    }
                    if (!certOk) {
                        LOG.LogWarning("Certificate CN not accepted!");
                        return false;
                    }

                    DateTime now = DateTime.Now;
                    // The validity strings are parsed and compared with local time; a certificate
                    // that is not yet valid or already expired is rejected.
                    if (DateTime.Parse(certificate.GetEffectiveDateString()) > now || DateTime.Parse(certificate.GetExpirationDateString()) < now) {
                        LOG.LogWarning("Certificate date not accepted!");
                        return false;
                    }
                    return true;
                };
            }

            MainForm mainForm = MainForm.GetInstance();

            CefBrowserSettings browserSettings = new CefBrowserSettings();
            browserSettings.WebSecurity = CefState.Disabled;
            browserSettings.UniversalAccessFromFileUrls = CefState.Disabled;

            m_overridingEnabled = true;

            m_eNetBoxIPAddress = configuration.GetENetBoxIP();

            m_webBrowser = new ClientBrowser();
            m_webBrowser.BrowserSettings = browserSettings;
            m_webBrowser.StartUrl = "http" + (configuration.IsHTTPSEnabled() ? "s" : "") + "://" + ((m_eNetBoxIPAddress == null) ? "127.0.0.1" : m_eNetBoxIPAddress);
            m_webBrowser.BackColor = Color.Black;
            m_webBrowser.TitleChanged += delegate (object sender, TitleChangedEventArgs e) {
                // Invoke runs SetTitle on the form's UI thread, because this event fires on a CEF
                // thread.
                mainForm.Invoke(new MainForm.TitleCallBack(mainForm.SetTitle), new object[] { e.Title });
            };
            m_webBrowser.BeforePopup += delegate (object sender, BeforePopupEventArgs e) {
                // Handled set to true cancels the popup, so every popup is blocked except DevTools
                // windows when debug keys are enabled.
                e.Handled = (Configuration.GetInstance().AreDebugKeysEnabled() && e.TargetUrl.StartsWith("chrome-devtools://") ? false : true);
            };

            m_keyboardHandler = new KeyboardHandler();
            m_requestHandler = new RequestHandler();
            m_contextMenuHandler = new ContextMenuHandler();

            // Console text is sorted by the first marker found, checked in the order SEVERE,
            // Error, WARNING, INFO; the offsets 8, 7, 9 and 6 are those markers' lengths. For
            // example, "Uncaught Error: x" is logged as the error "x -> source at line n". Text
            // with no marker goes to debug.
            m_webBrowser.ConsoleMessage += delegate (object sender, ConsoleMessageEventArgs e) {
                try {
                    int j = e.Message.IndexOf("SEVERE: ");
                    if (j > -1) {
                        LOG_CONSOLE.LogError(e.Source + " (" + e.Line + "): " + e.Message.Substring(j + 8));
                        return;
                    }
                    j = e.Message.IndexOf("Error: ");
                    if (j > -1) {
                        LOG_CONSOLE.LogError(e.Message.Substring(j + 7) + " -> " + e.Source + " at line " + e.Line);
                        return;
                    }
                    j = e.Message.IndexOf("WARNING: ");
                    if (j > -1) {
                        LOG_CONSOLE.LogWarning(e.Message.Substring(j + 9) + " -> " + e.Source + " at line " + e.Line);
                        return;
                    }
                    j = e.Message.IndexOf("INFO: ");
                    if (j > -1) {
                        LOG_CONSOLE.LogInfo(e.Message.Substring(j + 6));
                        return;
                    }
                    LOG_CONSOLE.LogDebug(e.Source + " (" + e.Line + "): " + e.Message);
                } catch (Exception) {
                    //ok
                }
            };

            Size formSize = mainForm.ClientSize;

            mainForm.Controls.Add(m_webBrowser);
            // Keeps the browser filling the form's client area whenever the form is resized; the
            // two lines after it set the first size.
            mainForm.ClientSizeChanged += delegate (object sender, EventArgs e) {
                formSize = mainForm.ClientSize;
                m_webBrowser.Width = formSize.Width;
                m_webBrowser.Height = formSize.Height;
            };

            m_webBrowser.Width = formSize.Width;
            m_webBrowser.Height = formSize.Height;

            m_webBrowser.LoadStarted += delegate (object sender, LoadStartEventArgs e) {
                // The JavaScript names registered here are the same context names that
                // Client.OnProcessMessageReceived switches on, and the fields are replaced on
                // every load, so dispatch always uses the latest load's objects.
                CefJsRegistrator.RegisterJsObject(m_webBrowser.Browser, "c9c", m_c9c = new JsC9c(m_webBrowser.Browser));
                CefJsRegistrator.RegisterJsObject(m_webBrowser.Browser, "c9cConfiguration", configuration);
                CefJsRegistrator.RegisterJsObject(m_webBrowser.Browser, "eNetBoxManager", m_eNetBoxManager = new JsENetBoxManager(m_webBrowser.Browser));
                CefJsRegistrator.RegisterJsObject(m_webBrowser.Browser, "pluginManager", m_jsPluginManager = new JsPluginManager(m_webBrowser.Browser));
            };
        }

        public string GetContentErrorURL() {
            return m_contentErrorURL;
        }

        public string GetContentErrorText() {
            return m_contentErrorText;
        }

        public int GetContentErrorStatus() {
            return m_contentErrorStatus;
        }

        /// <summary>
        /// Clears what OnBeforeBrowse recorded, bringing the status back to 0.
        /// </summary>
        public void ResetContentError() {
            m_contentErrorURL = null;
            m_contentErrorText = null;
            m_contentErrorStatus = 0;
        }

        /// <summary>
        /// Only stores the address and reports whether it differs; nothing is reloaded, but later
        /// IsOwnURL and OnBeforeResourceLoad checks use the new value. A null argument throws
        /// because Equals is called on it.
        /// </summary>
        public bool SetENetBoxIPAddress(string ipAddress) {
            bool changed = !ipAddress.Equals(m_eNetBoxIPAddress);
            m_eNetBoxIPAddress = ipAddress;
            return changed;
        }

        /// <summary>
        /// Whether the URL is one of the client's own pages (127.0.0.1) or the eNetBox's.
        /// </summary>
        private bool IsOwnURL(string url) {
            Uri uri;
            // Hosts are compared exactly, so "localhost" or an unparsable or relative URL gives
            // false.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Host == "127.0.0.1" || uri.Host == m_eNetBoxIPAddress);
        }

        public JsPluginManager GetJSPluginManager() {
            return m_jsPluginManager;
        }

        public bool IsLocalContent() {
            return m_isLocalContent;
        }

        public void NotifyUserAction() {
            // Both hooks are optional page functions; the typeof checks skip the ones the page has
            // not defined. The code runs in the main frame only.
            m_webBrowser.Browser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onUserAction0 !== 'undefined') { c9c.onUserAction0(); } " +
                                                                  "if (typeof c9c.onUserAction1 !== 'undefined') { c9c.onUserAction1(); }", "WebBrowser.NotifyUserAction", 0);
        }

        public void SendBroadcastMessage(string key, string value) {
            // Key and value are escaped and placed inside double-quoted JavaScript string
            // literals.
            m_webBrowser.Browser.GetMainFrame().ExecuteJavaScript("if (typeof c9c.onBroadcastMessage !== 'undefined') { c9c.onBroadcastMessage(\"" + EscapeJavaScript(key) + "\", \"" + EscapeJavaScript(value) + "\"); }",
                                                                   "WebBrowser.SendBroadcastMessage", 0);
        }

        private static string EscapeJavaScript(string text) {
            if (text == null) {
                return "";
            }
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\u003c");
        }

        /// <summary>
        /// A null URL reloads the current page, optionally bypassing the cache. With a URL and
        /// ignoreCache set, the page is loaded and then reloaded once, after the first LoadEnd that
        /// follows.
        /// </summary>
        public void Goto(String url, bool ignoreCache) {
            if (url == null) {
                if (ignoreCache) {
                    LOG.LogInfo("Reloading current page while ignoring cache...");
                    m_webBrowser.Browser.ReloadIgnoreCache();
                    return;
                }
                LOG.LogInfo("Reloading current page...");
                m_webBrowser.Browser.Reload();
                return;
            }
            LOG.LogInfo("Going to page: " + url);
            if (ignoreCache) {
                // Declared before it is assigned so the delegate can refer to itself and
                // unsubscribe, which makes the reload happen only once.
                EventHandler<LoadEndEventArgs> loadHandler = null;
                loadHandler = delegate (object sender, LoadEndEventArgs e) {
                    LOG.LogInfo("Reloading new page while ignoring cache...");
                    m_webBrowser.LoadEnd -= loadHandler;
                    m_webBrowser.Browser.Reload();
                };
                m_webBrowser.LoadEnd += loadHandler;
            }
            m_webBrowser.Browser.GetMainFrame().LoadUrl(url);
        }

        public bool IsOverriding() {
            return true;
        }

        public bool SetOverriding(bool enabled) {
            return enabled;
        }

        public void Focus() {
            m_webBrowser.Focus();
        }

        /// <summary>
        /// Exists only to plug Client into the CefGlue control in place of the default web client.
        /// </summary>
        class ClientBrowser : CefWebBrowser {

            protected override CefWebClient CreateWebClient() {
                return new Client(this);
            }
        }

        class Client : CefWebClient {

            /// <summary>
            /// One writer per renderer process id. It is created on that process's first message
            /// and kept open for all later replies.
            /// </summary>
            private IDictionary<int, System.IO.StreamWriter> m_pipeWriters = new Dictionary<int, System.IO.StreamWriter>();

            public Client(CefWebBrowser core) : base(core) {
            }

            protected override CefFocusHandler GetFocusHandler() {
                // Raises GotFocus each time CEF asks, and returns null so CEF uses its default
                // focus behaviour.
                if (GotFocus != null) {
                    GotFocus();
                }
                return null;
            }

            /// <summary>
            /// The message name is a JSON array [processId, messageId, context, method,
            /// [arguments]]. The reply [1, messageId, result] is written as one line to the pipe
            /// "ENetClientRendererPipe_" followed by the process id. Calls are refused when the
            /// main frame shows neither the client's own pages nor the eNetBox.
            /// </summary>
            protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) {
                LOG.LogDebug("Received data from rendering process: " + message.Name);

                object[] msg = ((List<object>)fastJSON.JSON.Instance.Parse(message.Name)).ToArray();

                // fastJSON parses whole numbers as long, so the value is unboxed as long before
                // narrowing to int.
                int processId = (int)((long)msg[0]);
                if (!WebBrowser.GetInstance().IsOwnURL(browser.GetMainFrame().Url)) {
                    LOG.LogError("Call from a page that is neither the client's nor the eNetBox's refused: " + browser.GetMainFrame().Url);
                    return false;
                }
                System.IO.StreamWriter writer;
                if (!m_pipeWriters.TryGetValue(processId, out writer)) {
                    System.IO.Pipes.NamedPipeClientStream pipeStream = new System.IO.Pipes.NamedPipeClientStream("ENetClientRendererPipe_" + processId);
                    try {
                        LOG.LogInfo("Connecting to renderer pipe...");
                        // If the pipe does not accept within CONNECTION_TIMEOUT, the stream is
                        // disposed and the message is dropped without a reply; the next message
                        // tries to connect again.
                        pipeStream.Connect(CONNECTION_TIMEOUT);
                        writer = new System.IO.StreamWriter(pipeStream);
                        writer.AutoFlush = true;
                        m_pipeWriters[processId] = writer;
                        LOG.LogInfo("Connected to renderer pipe");
                    } catch (TimeoutException) {
                        pipeStream.Dispose();
                        LOG.LogError("Can't connect to renderer pipe!");
                        return false;
                    }
                }

                string messageId = (string)msg[1];
                string javaScriptContext = (string)msg[2];
                string methodName = (string)msg[3];
                object[] arguments = ((List<object>)msg[4]).ToArray();

                object jsObject;

                // Only the four names registered in LoadStarted can be called; any other context
                // is refused.
                switch (javaScriptContext) {
                    case "c9c":
                        jsObject = WebBrowser.GetInstance().m_c9c;
                        break;
                    case "c9cConfiguration":
                        jsObject = Configuration.GetInstance();
                        break;
                    case "eNetBoxManager":
                        jsObject = WebBrowser.GetInstance().m_eNetBoxManager;
                        break;
                    case "pluginManager":
                        jsObject = WebBrowser.GetInstance().m_jsPluginManager;
                        break;
                    default:
                        LOG.LogError("Processing method not found: " + javaScriptContext + "." + methodName);
                        return false;
                }

                LOG.LogInfo("   Executing .NET method: " + jsObject.GetType().Name + "." + methodName);

                // The lookup covers the object's public methods, so the page can reach only public
                // members, and the name must not be overloaded.
                MethodInfo method = jsObject.GetType().GetMethod(methodName);
                arguments = MakeArgumentsCompatible(method.GetParameters(), arguments);

                foreach (object argument in arguments) {
                    LOG.LogInfo("      with argument: " + argument);
                }

                // Slot 0 holds the constant 1 and slot 1 echoes the message id, so the renderer
                // can match the reply to its request.
                object[] res = new object[3];
                res[0] = 1;
                res[1] = messageId;
                // The method runs on the thread that delivered the message, and the reply is sent
                // only after it returns.
                res[2] = method.Invoke(jsObject, arguments);

                LOG.LogInfo("      result: " + res[2]);

                string resultString = fastJSON.JSON.Instance.ToJSON(res);
                LOG.LogDebug("Sending result to rendering process: " + resultString);
                // AutoFlush is set on this writer, so each reply line reaches the renderer as soon
                // as it is written.
                writer.WriteLine(resultString);

                return true;
            }

            /// <summary>
            /// Returns one slot per parameter. Missing or null arguments stay null and extra ones
            /// are dropped. Listed primitive types are converted; for example a JSON number 5,
            /// parsed as long, becomes Int32 5 for an int parameter. A failed conversion is logged
            /// and leaves null, which Invoke passes as the default value for a value-type
            /// parameter.
            /// </summary>
            private object[] MakeArgumentsCompatible(ParameterInfo[] parameterInfos, object[] arguments) {
                int count = parameterInfos.Length;
                object[] r = new object[count];
                for (int j = 0; j < count; j++) {
                    if (j < arguments.Length && arguments[j] != null) {
                        Type t = parameterInfos[j].ParameterType;
                        try {
                            switch (Type.GetTypeCode(t)) {
                                case TypeCode.Boolean:
                                    r[j] = Convert.ToBoolean(arguments[j]);
                                    break;
                                case TypeCode.String:
                                    r[j] = Convert.ToString(arguments[j]);
                                    break;
                                case TypeCode.Int16:
                                    r[j] = Convert.ToInt16(arguments[j]);
                                    break;
                                case TypeCode.Int32:
                                    r[j] = Convert.ToInt32(arguments[j]);
                                    break;
                                case TypeCode.Int64:
                                    r[j] = Convert.ToInt64(arguments[j]);
                                    break;
                                case TypeCode.Double:
                                    r[j] = Convert.ToDouble(arguments[j]);
                                    break;
                                default:
                                    r[j] = arguments[j];
                                    break;
                            }
                        } catch (Exception e) {
                            LOG.LogError("Can't make argument compatible: " + arguments[j].GetType() + ", should be: " + t + ", error: " + e);
                        }
                    }
                }
                return r;
            }

            /// <summary>
            /// All three handlers are single shared instances created by the WebBrowser
            /// constructor.
            /// </summary>
            protected override CefRequestHandler GetRequestHandler() {
                return WebBrowser.GetInstance().m_requestHandler;
            }

            protected override CefKeyboardHandler GetKeyboardHandler() {
                return WebBrowser.GetInstance().m_keyboardHandler;
            }

            protected override CefContextMenuHandler GetContextMenuHandler() {
                return WebBrowser.GetInstance().m_contextMenuHandler;
            }
        }

        class ContextMenuHandler : CefContextMenuHandler {

            protected override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model) {
                // Removing every item leaves the context menu empty.
                model.Clear();
            }
        }

        /// <summary>
        /// Serves one in-memory byte array with status 200 and the given MIME type; m_offset tracks
        /// how much has already been written to CEF.
        /// </summary>
        class ResourceHandler : CefResourceHandler {

            private byte[] m_data;
            private int m_offset;
            private string m_mimeType;

            public ResourceHandler(System.IO.MemoryStream ms, string mimeType) : base() {
                // Rewinds the stream because RespondWith's callers have just written into it and
                // left it at the end.
                ms.Position = 0;
                m_data = CommonUtils.ReadAllBytes(ms);
                m_mimeType = mimeType;
            }

            protected override bool ProcessRequest(CefRequest request, CefCallback callback) {
                // The data is already in memory, so the request can continue at once.
                callback.Continue();
                return true;
            }

            protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl) {
                response.MimeType = m_mimeType;
                response.Status = 200;
                response.StatusText = "OK";
                responseLength = m_data.Length;
                redirectUrl = null;
            }

            protected override bool ReadResponse(System.IO.Stream response, int bytesToRead, out int bytesRead, CefCallback callback) {
                // For example, 10000 bytes read in chunks of 4096 give 4096, 4096 and 1808 bytes,
                // then 0; returning false at 0 ends the response.
                bytesRead = Math.Min(bytesToRead, m_data.Length - m_offset);
                response.Write(m_data, m_offset, bytesRead);
                m_offset += bytesRead;
                return bytesRead > 0;
            }

            protected override bool CanGetCookie(CefCookie cookie) {
                return true;
            }

            protected override bool CanSetCookie(CefCookie cookie) {
                return true;
            }

            protected override void Cancel() {
            }
        }

        class RequestHandler : CefRequestHandler {

            /// <summary>
            /// Set only when a request URL has a scheme, so a request without one reuses the value
            /// left by the previous request.
            /// </summary>
            private bool m_isRemoteURL;
            private CookieVisitor m_cookieVisitor = new CookieVisitor();

            private void RespondWith(CefRequest request, System.IO.MemoryStream ms, string mimeType) {
                // Keyed by the unmodified request.Url, so a second file prepared for the same URL
                // before it is claimed replaces the first.
                m_instance.m_resourceHandlers[request.Url] = new ResourceHandler(ms, mimeType);
            }

            /// <summary>
            /// Returning null lets CEF fetch the resource normally, which happens whenever
            /// OnBeforeResourceLoad prepared no file for this URL.
            /// </summary>
            protected override CefResourceHandler GetResourceHandler(CefBrowser browser, CefFrame frame, CefRequest request) {
                WebBrowser w = WebBrowser.GetInstance();
                if (w.m_resourceHandlers.ContainsKey(request.Url)) {
                    ResourceHandler r = w.m_resourceHandlers[request.Url];
                    w.m_resourceHandlers.Remove(request.Url);
                    return r;
                }
                return null;
            }

            protected override bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool isRedirect) {
                // A redirect to a URL ending in "visuclient/" is recorded as content error status
                // 310, and the start URL is loaded while ignoring the cache. Returning false lets
                // the current navigation go on in both cases.
                if (isRedirect && request.Url.EndsWith("visuclient/")) {
                    LOG.LogWarning("Problematic redirect found: " + request.Url);
                    WebBrowser w = WebBrowser.GetInstance();
                    w.m_contentErrorURL = request.Url;
                    w.m_contentErrorStatus = 310;
                    w.SetOverriding(true);
                    w.Goto("http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://" + ((w.m_eNetBoxIPAddress == null) ? "127.0.0.1" : w.m_eNetBoxIPAddress), true);
                    return false;
                }
                LOG.LogDebug("requesting: " + request.Url + ", is redirect: " + isRedirect);
                return false;
            }

            /// <summary>
            /// Normalises the URL and drops query, ';' and '#' parts. It then decides whether the
            /// request is local, for the eNetBox or remote, and for the first two tries the debug
            /// folder, then the HTML folder, then plugin templates. It always returns Continue; a
            /// file is served only when RespondWith left an entry.
            /// </summary>
            protected override CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request, CefRequestCallback callback) {
                string fullURL = request.Url.Replace('\\', '/');
                string url = fullURL;
                LOG.LogDebug("responding to: " + fullURL);

                // Lets CookieVisitor extend the session cookie of every URL the browser requests.
                CefCookieManager.GetGlobal(null).VisitUrlCookies(fullURL, false, m_cookieVisitor);

                int i = fullURL.IndexOf("?");
                if (i > -1) {
                    fullURL = fullURL.Substring(0, i);
                }
                i = fullURL.IndexOf(";");
                if (i > -1) {
                    fullURL = fullURL.Substring(0, i);
                }
                i = fullURL.IndexOf("#");
                if (i > -1) {
                    fullURL = fullURL.Substring(0, i);
                }

                WebBrowser w = WebBrowser.GetInstance();

                i = fullURL.IndexOf("://");
                if (i > -1) {
                    fullURL = fullURL.Substring(i + 3);
                    w.m_isLocalContent = fullURL.StartsWith("127.0.0.1/") || fullURL.StartsWith("127.0.0.1:");
                    if (!w.m_isLocalContent) {
                        string eNetBoxIPAddress = WebBrowser.GetInstance().m_eNetBoxIPAddress;
                        if (eNetBoxIPAddress == null || !fullURL.StartsWith(eNetBoxIPAddress)) {
                            m_isRemoteURL = true;
                            return CefReturnValue.Continue;
                        }
                    }
                    m_isRemoteURL = false;
                    i = fullURL.IndexOf("/");
                    if (i > -1) {
                        fullURL = fullURL.Substring(i + 1);
                    }
                }

                if (m_isRemoteURL) {
                    return CefReturnValue.Continue;
                }

                // Strips trailing slashes, so "visuclient/app/" becomes "visuclient/app" and the
                // root becomes an empty string.
                while (fullURL.EndsWith("/")) {
                    fullURL = fullURL.Substring(0, fullURL.Length - 1);
                }

                string htmlDebugPath = Configuration.GetInstance().GetHTMLDebugPath();
                // The debug folder, when configured, is consulted only for paths under
                // "visuclient".
                if (htmlDebugPath != null && fullURL.StartsWith("visuclient")) {
                    bool override_enabled = Configuration.GetInstance().IsHTMLDebugPathOverrideEnabled();

                    try {
                        // "visuclient/app/main.js" becomes "app/main.js" once the prefix and the
                        // leading slashes are removed.
                        string filepath = fullURL.Substring("visuclient".Length);
                        while (filepath.StartsWith("/")) {
                            filepath = filepath.Substring(1);
                        }
                        filepath = Regex.Replace(filepath, WEBGUI_VERSION_REGEX, "/");
                        filepath = System.IO.Path.Combine(htmlDebugPath, filepath);
                        if (System.IO.Directory.Exists(filepath)) {
                            filepath += "/index.html";
                        }

                        // Any failure here, such as a missing file, is ignored and the regular
                        // HTML folder is tried next.
                        byte[] buffer = System.IO.File.ReadAllBytes(filepath);

                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        ms.Write(buffer, 0, buffer.Length);

                        RespondWith(request, ms, MimeType.getMimeType(filepath));

                        return CefReturnValue.Continue;
                    } catch (Exception) {
                        //don't care
                    }
                }

                try {
                    // The root URL gives an empty path, so the HTML folder itself is a directory
                    // and its index.html is served.
                    string filepath = System.IO.Path.Combine(Configuration.GetInstance().GetHTMLPath(), fullURL);
                    if (System.IO.Directory.Exists(filepath)) {
                        filepath += "/index.html";
                    }

                    byte[] buffer = System.IO.File.ReadAllBytes(filepath);

                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    ms.Write(buffer, 0, buffer.Length);

                    RespondWith(request, ms, MimeType.getMimeType(filepath));
                    return CefReturnValue.Continue;
                } catch (Exception) {
                    //don't care
                }

                if (w.m_isLocalContent) {

                    IDictionary<string, Plugin> plugins = PluginManager.GetPlugins();
                    lock (plugins) {
                        // Keys are compared against url, the whole request URL including scheme.
                        // Sorting them longest first makes the most specific prefix win when
                        // several match.
                        List<string> pluginIDPaths = new List<string>(plugins.Keys);
                        pluginIDPaths.Sort(delegate (string s0, string s1) {
                            return s1.Length - s0.Length;
                        });

                        foreach (string pluginIDPath in pluginIDPaths) {
                            if (url.StartsWith(pluginIDPath)) {
                                Plugin plugin = plugins[pluginIDPath];

                                // The part after the plugin prefix, with leading slashes and
                                // query, ';' and '#' parts removed, names a file in the shared
                                // templates folder.
                                fullURL = url.Substring(pluginIDPath.Length);
                                while (fullURL.StartsWith("/")) {
                                    fullURL = fullURL.Substring(1);
                                }

                                i = fullURL.IndexOf("?");
                                if (i > -1) {
                                    fullURL = fullURL.Substring(0, i);
                                }
                                i = fullURL.IndexOf(";");
                                if (i > -1) {
                                    fullURL = fullURL.Substring(0, i);
                                }
                                i = fullURL.IndexOf("#");
                                if (i > -1) {
                                    fullURL = fullURL.Substring(0, i);
                                }

                                try {
                                    string filepath = System.IO.Path.Combine(Configuration.GetInstance().GetPluginsPath(), "templates/" + fullURL);
                                    if (System.IO.Directory.Exists(filepath)) {
                                        filepath += "/index.html";
                                    }

                                    string content = System.IO.File.ReadAllText(filepath);

                                    // Placeholders are filled from the matched plugin; the same
                                    // template therefore renders differently for each plugin.
                                    content = content.Replace("{plugin.id}", plugin.GetID());
                                    content = content.Replace("{plugin.name}", plugin.GetName());
                                    content = content.Replace("{plugin.maxInstances}", plugin.GetMaxInstances().ToString());

                                    AbstractParameters parameters = ParametersManager.GetParameters(plugin.GetID());

                                    // "true" only when the plugin has parameters and they can be
                                    // configured; otherwise "false".
                                    content = content.Replace("{plugin.hasBuiltInConfiguration}", (parameters == null ? "false" : parameters.CanConfigure() ? "true" : "false"));

                                    content = content.Replace("{plugin.parameterInfo}", (parameters == null ? "null" : fastJSON.JSON.Instance.ToJSON(parameters.GetParameterInfo())));

                                    byte[] buffer = Encoding.UTF8.GetBytes(content);

                                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                                    ms.Write(buffer, 0, buffer.Length);

                                    RespondWith(request, ms, MimeType.getMimeType(filepath));
                                    return CefReturnValue.Continue;
                                } catch (Exception e) {
                                    LOG.LogWarning("Couldn't load plugin template for URL: " + url + ", error: " + e);
                                    // A failing template ends the search, so shorter matching
                                    // prefixes are not tried and CEF loads the URL itself.
                                    break;
                                }
                            }
                        }
                    }
                }

                return CefReturnValue.Continue;
            }

            protected override void OnResourceRedirect(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response, ref string newUrl) {
                LOG.LogWarning("---> OnResourceRedirect: oldUrl = " + request.Url + ", newUrl = " + newUrl);
            }

            /// <summary>
            /// Returning false cancels the authentication request instead of supplying credentials.
            /// </summary>
            protected override bool GetAuthCredentials(CefBrowser browser, CefFrame frame, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback) {
                LOG.LogDebug("---> GetAuthCredentials: isProxy = " + isProxy + ", host = " + host + ", port = " + port + ", real = " + realm + ", scheme = " + scheme);
                return false;
            }

            protected override bool OnQuotaRequest(CefBrowser browser, string originUrl, long newSize, CefRequestCallback callback) {
                LOG.LogDebug("---> OnQuotaRequest: originUrl = " + originUrl + ", newSize = " + newSize);
                // Grants every storage quota request, whatever size is asked for.
                callback.Continue(true);
                return true;
            }

            protected override void OnProtocolExecution(CefBrowser browser, string url, out bool allowOSExecution) {
                LOG.LogDebug("---> OnProtocolExecution: url = " + url);
                // Unknown protocols are never handed to the operating system.
                allowOSExecution = false;
            }

            protected override bool OnCertificateError(CefBrowser browser, CefErrorCode certError, string requestUrl, CefSslInfo sslInfo, CefRequestCallback callback) {
                LOG.LogWarning("CEF has detected an certificate error, code: " + certError + ", requested url: " + requestUrl);
                // only the eNetBox's own certificate is accepted, by the same CN and dates as the client's other connections
                CefX509Certificate certificate = sslInfo.GetX509Certificate();
                // Validity is checked against local time. Continue(false) rejects the certificate,
                // and returning true tells CEF that the callback has decided.
                DateTime now = DateTime.Now;
                callback.Continue(certificate != null && CERTIFICATE_CN.Equals(certificate.GetSubject().CommonName) && certificate.GetValidStart() <= now && certificate.GetValidExpiry() >= now);
                return true;
            }

            protected override void OnPluginCrashed(CefBrowser browser, string pluginPath) {
                LOG.LogError("CEF plugin crashed: " + pluginPath);
            }

            protected override void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status) {
                // Termination is only logged; the browser is not reloaded here.
                switch (status) {
                    case CefTerminationStatus.AbnormalTermination:
                        LOG.LogDebug("CEF render process terminated!");
                        break;
                    case CefTerminationStatus.ProcessWasKilled:
                        LOG.LogInfo("CEF render process was killed!");
                        break;
                    case CefTerminationStatus.ProcessCrashed:
                        LOG.LogError("CEF render process has crashed!");
                        break;
                    default:
                        break;
                }
            }
        }

        class KeyboardHandler : CefKeyboardHandler {

            protected override bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut) {
                isKeyboardShortcut = false;

                // While the plugin framework host is visible, every key passes through untouched.
                if (MainForm.GetInstance().GetPluginFrameworkHost().Visible) {
                    return false;
                }

                CefKeyEventType keyEventType = keyEvent.EventType;

                // Shortcuts are checked only on raw key-down events; other event types go straight
                // to the scrolling step below.
                if (keyEventType == CefKeyEventType.RawKeyDown) {
                    CefEventFlags mod = keyEvent.Modifiers;
                    bool keyAlt = (mod & CefEventFlags.AltDown) == CefEventFlags.AltDown;
                    bool keyCtrl = (mod & CefEventFlags.ControlDown) == CefEventFlags.ControlDown;
                    bool keyShiftDown = (mod & CefEventFlags.ShiftDown) == CefEventFlags.ShiftDown;

                    int keyCode = keyEvent.WindowsKeyCode;
                    switch (keyCode) {
                        case 112: //F1
                            // Ctrl+Alt+F1 leaves for the desktop, and only when debug keys are
                            // enabled.
                            if (keyCtrl && keyAlt && Configuration.GetInstance().AreDebugKeysEnabled()) {
                                LOG.LogInfo("Returning to desktop by CTRL+ALT+F1");
                                HostManager.GetHost().ReturnToDesktop(true);
                                return true;
                            }
                            break;
                        case 116: //F5
                            if (Configuration.GetInstance().AreDebugKeysEnabled()) {
                                LOG.LogInfo("Reloading by F5");
                                // Shift+F5 reloads bypassing the cache, and plain F5 reloads
                                // normally.
                                if (keyShiftDown) {
                                    WebBrowser.GetInstance().m_webBrowser.Browser.ReloadIgnoreCache();
                                } else {
                                    WebBrowser.GetInstance().m_webBrowser.Browser.Reload();
                                }
                                return true;
                            }
                            break;
                        case 123: //F12
                            if (Configuration.GetInstance().AreDebugKeysEnabled()) {
                                LOG.LogInfo("Showing dev tools by F12");
                                CefWindowInfo windowInfo = CefWindowInfo.Create();
                                windowInfo.SetAsPopup(IntPtr.Zero, "DevTools");
                                WebBrowser w = WebBrowser.GetInstance();
                                // The DevTools window gets a plain CefWebClient, so none of
                                // Client's handlers, such as the call dispatch or this keyboard
                                // handler, apply there.
                                w.m_webBrowser.Browser.GetHost().ShowDevTools(windowInfo, new CefWebClient(w.m_webBrowser), new CefBrowserSettings(), new CefPoint(0, 0));
                                return true;
                            }
                            break;
                    }
                }

                // Every key that is not handled above scrolls the focused element into view in
                // each frame. Returning false still passes the key on to the page.
                foreach (long id in browser.GetFrameIdentifiers()) {
                    browser.GetFrame(id).ExecuteJavaScript("if (typeof document.activeElement !== \"undefined\") document.activeElement.scrollIntoView();", "WebBrowser.OnPreKeyEvent", 0);
                }

                return false;
            }
        }

        class CookieVisitor : CefCookieVisitor {

            /// <summary>
            /// Each visit pushes the expiry of the INSTASESSIONID cookie to one day from now,
            /// rebuilding its URL from domain and path; failures of SetCookie are ignored. No
            /// cookie is deleted, and returning true keeps the visit going.
            /// </summary>
            protected override bool Visit(CefCookie cookie, int count, int total, out bool delete) {
                if (cookie.Name.Equals("INSTASESSIONID")) {
                    string url = "http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://" + cookie.Domain + cookie.Path;

                    cookie.Expires = DateTime.Now + TimeSpan.FromDays(1);
                    try {
                        CefCookieManager.GetGlobal(null).SetCookie(url, cookie, null);
                    } catch (Exception) {
                        //ok
                    }
                }
                delete = false;
                return true;
            }
        }
    }
}
