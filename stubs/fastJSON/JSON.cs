// Stands in for fastJSON (JSON serializer): JSON.Instance.ToJSON and Parse, backed by Newtonsoft.Json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fastJSON {
    public sealed class JSON {

        public static readonly JSON Instance = new JSON();

        public string ToJSON(object obj) {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, integers long, other numbers double.
        /// </summary>
        public object Parse(string json) {
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            reader.DateParseHandling = DateParseHandling.None;
            reader.FloatParseHandling = FloatParseHandling.Double;
            return ToObject(JToken.ReadFrom(reader));
        }

        private static object ToObject(JToken token) {
            switch (token.Type) {
                case JTokenType.Object:
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    foreach (JProperty p in ((JObject)token).Properties()) {
                        d[p.Name] = ToObject(p.Value);
                    }
                    return d;
                case JTokenType.Array:
                    List<object> l = new List<object>();
                    foreach (JToken item in (JArray)token) {
                        l.Add(ToObject(item));
                    }
                    return l;
                case JTokenType.Integer:
                    object v = ((JValue)token).Value;
                    return v is long ? v : (double)token;
                case JTokenType.Float:
                    return (double)token;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
