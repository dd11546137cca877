using System.Collections.Generic;
using System.Reflection;
using Xilium.CefGlue;

namespace ENetClient.Visualisation {
    /// <summary>
    /// Browser side of the page bridge: every public method of a .NET object becomes a function of the page's
    /// object "name". The renderer (App) is sent the name and the method names as a process message named
    /// [name, [methods]]; the page's calls come back to WebBrowser.Client.
    /// </summary>
    public static class CefJsRegistrator {

        public static void RegisterJsObject(CefBrowser browser, string name, object obj) {
            List<string> methods = new List<string>();
            foreach (MethodInfo method in obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if (!method.IsSpecialName && method.DeclaringType != typeof(object) && !methods.Contains(method.Name)) {
                    methods.Add(method.Name);
                }
            }
            browser.SendProcessMessage(CefProcessId.Renderer, CefProcessMessage.Create(fastJSON.JSON.Instance.ToJSON(new object[] { name, methods })));
        }
    }
}
