// Stands in for Xilium.CefGlue's handler base classes and the request/response/key types they are called with.
// The stand-in's browser calls them as a browser would (see CefWebBrowser).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xilium.CefGlue.WindowsForms;

namespace Xilium.CefGlue {
    public abstract class CefRequestHandler {

        protected internal virtual bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool isRedirect) {
            return false;
        }

        protected internal virtual CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request, CefRequestCallback callback) {
            return CefReturnValue.Continue;
        }

        protected internal virtual CefResourceHandler GetResourceHandler(CefBrowser browser, CefFrame frame, CefRequest request) {
            return null;
        }

        protected internal virtual void OnResourceRedirect(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response, ref string newUrl) {
        }

        protected internal virtual bool GetAuthCredentials(CefBrowser browser, CefFrame frame, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback) {
            return false;
        }

        protected internal virtual bool OnQuotaRequest(CefBrowser browser, string originUrl, long newSize, CefRequestCallback callback) {
            return false;
        }

        protected internal virtual void OnProtocolExecution(CefBrowser browser, string url, out bool allowOSExecution) {
            allowOSExecution = false;
        }

        protected internal virtual bool OnCertificateError(CefBrowser browser, CefErrorCode certError, string requestUrl, CefSslInfo sslInfo, CefRequestCallback callback) {
            return false;
        }

        protected internal virtual void OnPluginCrashed(CefBrowser browser, string pluginPath) {
        }

        protected internal virtual void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status) {
        }
    }

    public abstract class CefResourceHandler {

        private const int BUFFER_SIZE = 65536;

        protected internal abstract bool ProcessRequest(CefRequest request, CefCallback callback);

        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);

        protected internal abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);

        protected internal abstract bool CanGetCookie(CefCookie cookie);

        protected internal abstract bool CanSetCookie(CefCookie cookie);

        protected internal abstract void Cancel();

        /// <summary>
        /// ProcessRequest, GetResponseHeaders, then ReadResponse into a buffer of BUFFER_SIZE, as a browser does, until
        /// the announced length (or, if unknown, until nothing more comes).
        /// </summary>
        internal byte[] Read(CefRequest request, CefResponse response, out string redirectUrl) {
            CefCallback callback = new CefCallback();
            if (!ProcessRequest(request, callback) || !callback.Wait()) {
                Cancel();
                throw new IOException("Request canceled: " + request.Url);
            }
            long length;
            GetResponseHeaders(response, out length, out redirectUrl);
            MemoryStream ms = new MemoryStream();
            int bytesRead;
            while (string.IsNullOrEmpty(redirectUrl) && (length < 0 || ms.Length < length)
                   && ReadResponse(ms, BUFFER_SIZE, out bytesRead, callback) && bytesRead > 0) {
            }
            return ms.ToArray();
        }
    }

    public abstract class CefContextMenuHandler {

        protected internal virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model) {
        }
    }

    /// <summary>
    /// Empty in this stub, unlike CefGlue's, which exposes what was clicked, such as the link URL
    /// and the selected text.
    /// </summary>
    public sealed class CefContextMenuParams {
    }

    public sealed class CefMenuModel {

        internal CefMenuModel(int count) {
            Count = count;
        }

        internal int Count { get; private set; }

        public void Clear() {
            Count = 0;
        }
    }

    /// <summary>
    /// Declares no callbacks in this stub, unlike CefGlue, whose focus handler has overridable
    /// methods such as OnSetFocus.
    /// </summary>
    public abstract class CefFocusHandler {
    }

    public abstract class CefKeyboardHandler {

        protected internal virtual bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut) {
            isKeyboardShortcut = false;
            return false;
        }
    }

    public sealed class CefKeyEvent {

        internal CefKeyEvent(CefKeyEventType eventType, CefEventFlags modifiers, int windowsKeyCode) {
            EventType = eventType;
            Modifiers = modifiers;
            WindowsKeyCode = windowsKeyCode;
        }

        public CefKeyEventType EventType { get; private set; }
        public CefEventFlags Modifiers { get; private set; }
        public int WindowsKeyCode { get; private set; }
    }

    /// <summary>
    /// Only RawKeyDown exists in this stub, unlike CefGlue, which also has key-up and character
    /// events.
    /// </summary>
    public enum CefKeyEventType {
        RawKeyDown
    }

    [Flags]
    public enum CefEventFlags {
        None = 0, ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3
    }

    /// <summary>
    /// Carries only the URL in this stub, unlike CefGlue's request, which also has the method,
    /// headers and post data.
    /// </summary>
    public sealed class CefRequest {

        /// <summary>
        /// The URL as a browser writes it (e.g. "http://host" becomes "http://host/").
        /// </summary>
        internal CefRequest(string url) {
            Uri uri;
            Url = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : url;
        }

        public string Url { get; private set; }
    }

    public sealed class CefResponse {
        public string MimeType { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
    }

    public sealed class CefCallback {

        private readonly ManualResetEvent m_continued = new ManualResetEvent(false);

        public void Continue() {
            m_continued.Set();
        }

        internal bool Wait() {
            return m_continued.WaitOne(CefWebBrowser.TIMEOUT);
        }
    }

    public sealed class CefRequestCallback {

        private readonly ManualResetEvent m_continued = new ManualResetEvent(false);
        private bool m_allow;

        public void Continue(bool allow) {
            m_allow = allow;
            m_continued.Set();
        }

        internal bool Wait() {
            return m_continued.WaitOne(CefWebBrowser.TIMEOUT) && m_allow;
        }
    }

    public enum CefReturnValue {
        Cancel, Continue, ContinueAsync
    }

    public enum CefTerminationStatus {
        AbnormalTermination, ProcessWasKilled, ProcessCrashed
    }

    /// <summary>
    /// Only None exists in this stub, unlike CefGlue, which lists CEF's network error codes.
    /// </summary>
    public enum CefErrorCode {
        None
    }

    /// <summary>
    /// The stand-in's HTTPS fetch leaves certificates to .NET, so it reports no certificate errors and makes none of these.
    /// </summary>
    public sealed class CefSslInfo {

        private readonly CefX509Certificate m_certificate;

        internal CefSslInfo(X509Certificate2 certificate) {
            m_certificate = new CefX509Certificate(certificate);
        }

        public CefX509Certificate GetX509Certificate() {
            return m_certificate;
        }
    }

    public sealed class CefX509Certificate {

        private readonly X509Certificate2 m_certificate;

        internal CefX509Certificate(X509Certificate2 certificate) {
            m_certificate = certificate;
        }

        public CefX509CertPrincipal GetSubject() {
            return new CefX509CertPrincipal(m_certificate.GetNameInfo(X509NameType.SimpleName, false));
        }

        public DateTime GetValidStart() {
            return m_certificate.NotBefore;
        }

        public DateTime GetValidExpiry() {
            return m_certificate.NotAfter;
        }
    }

    public sealed class CefX509CertPrincipal {

        internal CefX509CertPrincipal(string commonName) {
            CommonName = commonName;
        }

        public string CommonName { get; private set; }
    }

    /// <summary>
    /// Has no members in this stub, unlike CefGlue, where a handler answers with Continue(username,
    /// password) or Cancel.
    /// </summary>
    public sealed class CefAuthCallback {
    }
}
