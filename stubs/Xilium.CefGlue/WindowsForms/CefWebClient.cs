// Stands in for Xilium.CefGlue.WindowsForms.CefWebClient: the handlers a CefWebBrowser asks for, and the
// receiver of the renderer's process messages.
namespace Xilium.CefGlue.WindowsForms {
    public class CefWebClient {

        public CefWebClient(CefWebBrowser core) {
        }

        protected internal virtual CefRequestHandler GetRequestHandler() {
            return null;
        }

        protected internal virtual CefKeyboardHandler GetKeyboardHandler() {
            return null;
        }

        protected internal virtual CefContextMenuHandler GetContextMenuHandler() {
            return null;
        }

        protected internal virtual CefFocusHandler GetFocusHandler() {
            return null;
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) {
            return false;
        }
    }
}
