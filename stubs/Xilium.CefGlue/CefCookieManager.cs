// Stands in for Xilium.CefGlue's cookie store (CefCookieManager, CefCookie, CefCookieVisitor): one global store,
// kept in a file under the storage path, that the stand-in browser's HTTP fetches use.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Xilium.CefGlue {
    public sealed class CefCookieManager {

        private static readonly CefCookieManager s_global = new CefCookieManager();

        private CookieContainer m_cookies = new CookieContainer();
        private string m_file;

        private CefCookieManager() {
        }

        /// <summary>
        /// The callback runs at once on the calling thread in this stub, unlike CEF, which runs it
        /// later, once the store is ready.
        /// </summary>
        public static CefCookieManager GetGlobal(CefCompletionCallback callback) {
            if (callback != null) {
                callback.OnComplete();
            }
            return s_global;
        }

        internal CookieContainer Cookies {
            get { return m_cookies; }
        }

        /// <summary>
        /// persistSessionCookies is ignored in this stub, unlike CEF, where it decides whether
        /// session cookies are saved to disk.
        /// </summary>
        public bool SetStoragePath(string path, bool persistSessionCookies, CefCompletionCallback callback) {
            lock (this) {
                Directory.CreateDirectory(path);
                m_file = Path.Combine(path, "Cookies");
                if (File.Exists(m_file)) {
                    using (FileStream fs = File.OpenRead(m_file)) {
                        m_cookies = (CookieContainer)new BinaryFormatter().Deserialize(fs);
                    }
                }
            }
            if (callback != null) {
                callback.OnComplete();
            }
            return true;
        }

        /// <summary>
        /// The visitor is called synchronously on the caller's thread in this stub, unlike CEF,
        /// which calls it on its IO thread.
        /// </summary>
        public bool VisitUrlCookies(string url, bool includeHttpOnly, CefCookieVisitor visitor) {
            CookieCollection cookies = m_cookies.GetCookies(new Uri(url));
            int count = 0;
            foreach (Cookie c in cookies) {
                if (c.HttpOnly && !includeHttpOnly) {
                    continue;
                }
                bool delete;
                bool goOn = visitor.Visit(new CefCookie(c), count++, cookies.Count, out delete);
                if (delete) {
                    c.Expired = true;
                    Save();
                }
                if (!goOn) {
                    break;
                }
            }
            return true;
        }

        public bool SetCookie(string url, CefCookie cookie, CefCompletionCallback callback) {
            Cookie c = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
            if (cookie.Expires.HasValue) {
                c.Expires = cookie.Expires.Value;
            }
            m_cookies.Add(new Uri(url), c);
            Save();
            if (callback != null) {
                callback.OnComplete();
            }
            return true;
        }

        internal void Save() {
            lock (this) {
                if (m_file != null) {
                    using (FileStream fs = File.Create(m_file)) {
                        new BinaryFormatter().Serialize(fs, m_cookies);
                    }
                }
            }
        }
    }

    public abstract class CefCompletionCallback {

        protected internal abstract void OnComplete();
    }

    public sealed class CefCookie {

        internal CefCookie(Cookie cookie) {
            Name = cookie.Name;
            Value = cookie.Value;
            Domain = cookie.Domain;
            Path = cookie.Path;
            if (cookie.Expires != DateTime.MinValue) {
                Expires = cookie.Expires;
            }
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
    }

    public abstract class CefCookieVisitor {

        protected internal abstract bool Visit(CefCookie cookie, int count, int total, out bool delete);
    }
}
