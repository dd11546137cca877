/*
 * Runs inside each renderer process. For every browser it remembers the objects announced by
 * process message, and each time a script context is created it places them on that context's
 * global object. A page call blocks the calling thread: the arguments are flattened to bool, int,
 * double, string or null and sent with a fresh message id. WaitForResult then sleeps on m_results
 * until the single pipe thread stores that id's result and pulses. The pipe thread starts with the
 * first call, and if it fails it clears itself so the next call starts another. m_results is also
 * the lock guarding m_pipeThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ENetClient.Logging;
using Xilium.CefGlue;

namespace ENetClient.Visualisation {
    /// <summary>
    /// Renderer side of the page bridge. Each object that CefJsRegistrator registers for a browser is put on the
    /// global object of every document of that browser, one function per method. A call from the page goes to the
    /// browser side (WebBrowser.Client) as a process message named [processId, messageId, object, method, [args]];
    /// the result comes back on the pipe ENetClientRendererPipe_&lt;processId&gt; as the line [1, messageId, result].
    /// </summary>
    public class App : CefApp {

        /// <summary>
        /// The process id is appended, so each renderer has its own pipe, and the browser side
        /// finds it from the id sent in every call.
        /// </summary>
        private const string PIPE_NAME_PREFIX = "ENetClientRendererPipe_";
        /// <summary>
        /// 30000 ms is the total wait for one call, not the wait per wake-up.
        /// </summary>
        private const int RESULT_TIMEOUT = 30000;

        private static Logger LOG = LoggerFactory.GetLogger("web.renderer");

        /// <summary>
        /// Maps message id to result. The pipe thread adds entries, and WaitForResult removes each
        /// one it delivers.
        /// </summary>
        private static IDictionary<string, object> m_results = new Dictionary<string, object>();
        private static Thread m_pipeThread;
        /// <summary>
        /// Shared by every browser in the process; Interlocked.Increment hands out 1, 2, 3 and so
        /// on, each only once.
        /// </summary>
        private static int m_lastMessageId;

        private RenderProcessHandler m_renderProcessHandler = new RenderProcessHandler();

        protected override CefRenderProcessHandler GetRenderProcessHandler() {
            return m_renderProcessHandler;
        }

        private static void StartPipe() {
            // The check and the start happen under one lock, so two calls arriving together start
            // only one thread.
            lock (m_results) {
                if (m_pipeThread == null) {
                    m_pipeThread = new Thread(ServePipe);
                    m_pipeThread.Name = "Renderer Pipe";
                    // A background thread does not keep the renderer process alive.
                    m_pipeThread.IsBackground = true;
                    m_pipeThread.Start();
                }
            }
        }

        /// <summary>
        /// Serves the pipe for the browser side, one connection after the other; if it fails, the next call starts it
        /// again.
        /// </summary>
        private static void ServePipe() {
            // For example, process 4242 serves the pipe "ENetClientRendererPipe_4242".
            string pipeName = PIPE_NAME_PREFIX + Process.GetCurrentProcess().Id;
            try {
                while (true) {
                    // One client at a time: when the browser side disconnects, ReadLine gives null
                    // and a new server stream waits for the next connection.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut)) {
                        pipe.WaitForConnection();
                        LOG.LogInfo("Browser connected to renderer pipe");
                        StreamReader reader = new StreamReader(pipe);
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            // Index 1 is the message id and index 2 is the result; index 0 is not
                            // read.
                            List<object> result = (List<object>)fastJSON.JSON.Instance.Parse(line);
                            lock (m_results) {
                                m_results[(string)result[1]] = result[2];
                                // PulseAll wakes every waiting call; each one looks for its own id
                                // and waits again if it is not there yet.
                                System.Threading.Monitor.PulseAll(m_results);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                LOG.LogError("Renderer pipe failed: " + e);
                lock (m_results) {
                    // With the field null again, StartPipe's check lets the next call start a new
                    // pipe thread.
                    m_pipeThread = null;
                }
            }
        }

        private static bool WaitForResult(string messageId, out object result) {
            // The deadline is fixed once, so wake-ups for other ids do not lengthen the total
            // wait.
            DateTime end = DateTime.Now.AddMilliseconds(RESULT_TIMEOUT);
            lock (m_results) {
                while (!m_results.TryGetValue(messageId, out result)) {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) {
                        return false;
                    }
                    // Wait releases the lock while sleeping and takes it back on a pulse or a
                    // timeout; the loop then checks again.
                    System.Threading.Monitor.Wait(m_results, left);
                }
                m_results.Remove(messageId);
                return true;
            }
        }

        private static object ToObject(CefV8Value value) {
            if (value.IsBool) {
                return value.GetBoolValue();
            } else if (value.IsInt) {
                return value.GetIntValue();
            } else if (value.IsDouble) {
                return value.GetDoubleValue();
            } else if (value.IsString) {
                return value.GetStringValue();
            }
            // Arrays, objects, functions, undefined and null all reach the server as null.
            return null;
        }

        private static CefV8Value ToV8Value(object value) {
            if (value == null) {
                return CefV8Value.CreateNull();
            } else if (value is bool) {
                return CefV8Value.CreateBool((bool)value);
            } else if (value is long) {
                long l = (long)value;
                // For example, 5 becomes the V8 int 5, while 3000000000 lies outside the int range
                // and becomes a double.
                return (l >= int.MinValue && l <= int.MaxValue) ? CefV8Value.CreateInt((int)l) : CefV8Value.CreateDouble(l);
            } else if (value is double) {
                return CefV8Value.CreateDouble((double)value);
            } else if (value is List<object>) {
                List<object> list = (List<object>)value;
                CefV8Value array = CefV8Value.CreateArray(list.Count);
                for (int i = 0; i < list.Count; i++) {
                    array.SetValue(i, ToV8Value(list[i]));
                }
                return array;
            }
            // Strings pass through unchanged; any other type arrives as its ToString text.
            return CefV8Value.CreateString(value.ToString());
        }

        class RenderProcessHandler : CefRenderProcessHandler {

            /// <summary>
            /// Browser id, then object name, then the method names registered for it.
            /// </summary>
            private IDictionary<int, IDictionary<string, List<object>>> m_objects = new Dictionary<int, IDictionary<string, List<object>>>();
            /// <summary>
            /// Keyed by browser only, so a context created by any frame replaces the stored one,
            /// and later registrations go to that latest context.
            /// </summary>
            private IDictionary<int, CefV8Context> m_contexts = new Dictionary<int, CefV8Context>();

            protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) {
                // No frame check is made, so the stored objects are added to every frame's context
                // of the browser.
                m_contexts[browser.Identifier] = context;
                IDictionary<string, List<object>> objects;
                if (m_objects.TryGetValue(browser.Identifier, out objects)) {
                    foreach (KeyValuePair<string, List<object>> obj in objects) {
                        AddObject(browser, context, obj.Key, obj.Value);
                    }
                }
            }

            /// <summary>
            /// A registration from CefJsRegistrator, named [name, [methods]]: kept for the browser's next documents
            /// and added at once to its current one.
            /// </summary>
            protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) {
                // The registration travels in the message name, not in its argument list; every
                // message reaching this handler is parsed this way.
                List<object> registration = (List<object>)fastJSON.JSON.Instance.Parse(message.Name);
                string name = (string)registration[0];
                List<object> methods = (List<object>)registration[1];

                IDictionary<string, List<object>> objects;
                if (!m_objects.TryGetValue(browser.Identifier, out objects)) {
                    m_objects[browser.Identifier] = objects = new Dictionary<string, List<object>>();
                }
                // Registering the same name again replaces its earlier method list.
                objects[name] = methods;

                CefV8Context context;
                // V8 can be touched from here only inside an entered context. If Enter fails, the
                // object appears only with the next context. Exit in finally keeps Enter and Exit
                // paired even when AddObject throws.
                if (m_contexts.TryGetValue(browser.Identifier, out context) && context.Enter()) {
                    try {
                        AddObject(browser, context, name, methods);
                    } finally {
                        context.Exit();
                    }
                }
                return true;
            }

            private void AddObject(CefBrowser browser, CefV8Context context, string name, List<object> methods) {
                CefV8Value obj = CefV8Value.CreateObject();
                // One handler serves every function of the object; Execute receives the method's
                // name in its name parameter.
                Handler handler = new Handler(browser, name);
                foreach (string method in methods) {
                    obj.SetValue(method, CefV8Value.CreateFunction(method, handler));
                }
                // Replaces any global that already has the same name.
                context.GetGlobal().SetValue(name, obj);
            }
        }

        class Handler : CefV8Handler {

            private CefBrowser m_browser;
            private string m_name;

            public Handler(CefBrowser browser, string name) {
                m_browser = browser;
                m_name = name;
            }

            /// <summary>
            /// Sends the call to the browser side and waits for its result on the pipe.
            /// </summary>
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception) {
                // Each argument passes through ToObject, so unsupported types reach the browser
                // side as null.
                object[] args = new object[arguments.Length];
                for (int i = 0; i < args.Length; i++) {
                    args[i] = ToObject(arguments[i]);
                }
                string messageId = Interlocked.Increment(ref m_lastMessageId).ToString();

                // The pipe thread is started before the call goes out, so a server exists for the
                // reply.
                StartPipe();
                m_browser.SendProcessMessage(CefProcessId.Browser, CefProcessMessage.Create(fastJSON.JSON.Instance.ToJSON(new object[] { Process.GetCurrentProcess().Id, messageId, m_name, name, args })));

                object result;
                if (!WaitForResult(messageId, out result)) {
                    LOG.LogError("No result for " + m_name + "." + name);
                    returnValue = null;
                    // A non-null exception with true returned makes V8 throw this text in the page
                    // instead of returning a value.
                    exception = "No result for " + m_name + "." + name;
                    return true;
                }
                returnValue = ToV8Value(result);
                exception = null;
                return true;
            }
        }
    }
}
