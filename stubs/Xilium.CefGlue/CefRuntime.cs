// Stands in for Xilium.CefGlue's runtime, settings and process model (CefRuntime, CefApp, CefRenderProcessHandler,
// process messages). Browser and renderer run in this one process: process messages go through two queue threads,
// and the page's calls are read from standard input ("name.method(json, ...)"), their results written as JSON.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Xilium.CefGlue.WindowsForms;

namespace Xilium.CefGlue {
    /// <summary>
    /// Unlike CefGlue, which starts CEF with these arguments and settings, this stub ignores
    /// everything but the application, keeps its render process handler, and starts reading page
    /// calls from standard input.
    /// </summary>
    public static class CefRuntime {

        private static readonly Regex CALL = new Regex("^\\s*([A-Za-z_$][\\w$]*)\\.([A-Za-z_$][\\w$]*)\\s*\\((.*)\\)\\s*;?\\s*$");

        internal static readonly CefThread Renderer = new CefThread("CefRenderer");
        internal static readonly CefThread BrowserIO = new CefThread("CefBrowserIO");

        private static CefRenderProcessHandler s_renderProcessHandler;

        internal static CefRenderProcessHandler RenderProcessHandler {
            get { return s_renderProcessHandler; }
        }

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo) {
            s_renderProcessHandler = application == null ? null : application.GetRenderProcessHandler();
            Thread stdin = new Thread(ReadStandardInput);
            stdin.Name = "CefStdin";
            stdin.IsBackground = true;
            stdin.Start();
        }

        /// <summary>
        /// -1 for the browser process (no --type= argument); the renderer never runs as a sub-process here.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) {
            // Any --type= argument gives 0 here without running a sub-process, whereas CefGlue
            // runs the sub-process and returns its exit code.
            return Array.Exists(args.Args, a => a.StartsWith("--type=")) ? 0 : -1;
        }

        private static void ReadStandardInput() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string call = line;
                if (call.Trim().Length > 0) {
                    Renderer.Post(() => Console.Out.WriteLine(Evaluate(call)));
                }
            }
        }

        /// <summary>
        /// Runs one page call against the global object of the first browser's current document.
        /// </summary>
        private static string Evaluate(string line) {
            Match m = CALL.Match(line);
            if (!m.Success) {
                return "Uncaught SyntaxError: " + line;
            }
            CefBrowser browser = CefBrowser.First;
            CefV8Context context = browser == null ? null : browser.GetMainFrame().V8Context;
            CefV8Value obj = context == null ? CefV8Value.CreateUndefined() : context.GetGlobal().GetValue(m.Groups[1].Value);
            if (!obj.IsObject) {
                return "Uncaught ReferenceError: " + m.Groups[1].Value + " is not defined";
            }
            CefV8Value function = obj.GetValue(m.Groups[2].Value);
            if (!function.IsFunction) {
                return "Uncaught TypeError: " + m.Groups[1].Value + "." + m.Groups[2].Value + " is not a function";
            }
            List<object> args;
            try {
                args = (List<object>)fastJSON.JSON.Instance.Parse("[" + m.Groups[3].Value + "]");
            } catch (Exception e) {
                return "Uncaught SyntaxError: " + e.Message;
            }
            string exception;
            CefV8Value result = function.ExecuteFunction(obj, args.ConvertAll(CefV8Value.FromObject).ToArray(), out exception);
            if (exception != null) {
                return "Uncaught Error: " + exception;
            }
            return result.IsUndefined ? "undefined" : fastJSON.JSON.Instance.ToJSON(result.ToObject());
        }
    }

    /// <summary>
    /// A thread working off its queue in order, as a process's message loop does.
    /// </summary>
    internal sealed class CefThread {

        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

        public CefThread(string name) {
            Thread thread = new Thread(Run);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        public void Post(Action action) {
            m_queue.TryAdd(action);
        }

        public void Stop() {
            m_queue.CompleteAdding();
        }

        private void Run() {
            foreach (Action action in m_queue.GetConsumingEnumerable()) {
                try {
                    action();
                } catch (Exception e) {
                    Console.Error.WriteLine(Thread.CurrentThread.Name + ": " + e);
                }
            }
        }
    }

    public sealed class CefMainArgs {

        public CefMainArgs(string[] args) {
            Args = args;
        }

        public string[] Args { get; private set; }
    }

    public sealed class CefSettings {
        public string LogFile { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
        public bool NoSandbox { get; set; }
        public CefColor BackgroundColor { get; set; }
        public string Locale { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public bool SingleProcess { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
    }

    public enum CefLogSeverity {
        Verbose, Disable
    }

    public struct CefColor {

        public CefColor(uint argb) {
            ARGB = argb;
        }

        public uint ARGB { get; private set; }
    }

    public sealed class CefBrowserSettings {
        public CefState WebSecurity { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
    }

    public enum CefState {
        Enabled, Disabled
    }

    public abstract class CefApp {

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler() {
            return null;
        }
    }

    /// <summary>
    /// Called on the renderer thread: once per new document, and for each process message from the browser side.
    /// </summary>
    public abstract class CefRenderProcessHandler {

        protected internal virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) {
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) {
            return false;
        }
    }

    public enum CefProcessId {
        Browser, Renderer
    }

    /// <summary>
    /// Carries only a name here, whereas CefGlue's process message also holds an argument list.
    /// </summary>
    public sealed class CefProcessMessage {

        private CefProcessMessage(string name) {
            Name = name;
        }

        public static CefProcessMessage Create(string name) {
            return new CefProcessMessage(name);
        }

        public string Name { get; private set; }
    }
}
