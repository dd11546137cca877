using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace hs_client_framework
{
    /// <summary>
    /// Translation table for "#id" keys. A language file looks like
    /// &lt;translations&gt;&lt;language code="de"&gt;&lt;text id="1-6.User"&gt;Benutzer&lt;/text&gt;...
    /// Each file read replaces the entries of the ids it contains. Uses no WPF type.
    /// </summary>
    public static class CTranslate
    {
        /// <summary>Language code such as "de" or "en-US".</summary>
        public static string language { get; set; } = CultureInfo.CurrentUICulture.Name;

        // id -> (language code, text) in the order of the file
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> myTable = new Dictionary<string, List<KeyValuePair<string, string>>>();

        public static void readTransData(Stream _stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_stream);
            Dictionary<string, List<KeyValuePair<string, string>>> read = new Dictionary<string, List<KeyValuePair<string, string>>>();
            foreach (XmlElement lang in doc.DocumentElement.SelectNodes("language"))
            {
                foreach (XmlElement text in lang.SelectNodes("text"))
                {
                    List<KeyValuePair<string, string>> entry;
                    if (!read.TryGetValue(text.GetAttribute("id"), out entry))
                        read[text.GetAttribute("id")] = entry = new List<KeyValuePair<string, string>>();
                    entry.Add(new KeyValuePair<string, string>(lang.GetAttribute("code"), text.InnerText));
                }
            }
            lock (myTable)
            {
                foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> kv in read)
                    myTable[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Text of "#id" in the current language, else in its base language ("en" for "en-US"),
        /// else in the first language of the file. Other and unknown keys come back unchanged.
        /// </summary>
        public static string translate(string _key)
        {
            List<KeyValuePair<string, string>> entry;
            if (_key == null || !_key.StartsWith("#"))
                return _key;
            lock (myTable)
            {
                if (!myTable.TryGetValue(_key.Substring(1), out entry))
                    return _key;
            }
            string lang = language ?? "";
            foreach (string code in new string[] { lang, lang.Split('-')[0] })
            {
                foreach (KeyValuePair<string, string> text in entry)
                {
                    if (string.Equals(text.Key, code, StringComparison.OrdinalIgnoreCase))
                        return text.Value;
                }
            }
            return entry[0].Value;
        }
    }
}
