// Stands in for Xilium.CefGlue's V8 binding (CefV8Context, CefV8Value, CefV8Handler): values, objects, arrays and
// functions that call their handler. There is no script engine behind them.
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue {
    public sealed class CefV8Context {

        private readonly CefFrame m_frame;
        /// <summary>
        /// The global object starts empty, with none of the built-ins (Object, Math, JSON and so
        /// on) that a real V8 context's global has; only properties set through SetValue exist.
        /// </summary>
        private readonly CefV8Value m_global = CefV8Value.CreateObject();
        private int m_entered;

        internal CefV8Context(CefFrame frame) {
            m_frame = frame;
        }

        public CefV8Value GetGlobal() {
            return m_global;
        }

        /// <summary>
        /// Fails once the frame has moved on to another document.
        /// </summary>
        public bool Enter() {
            if (m_frame.V8Context != this) {
                return false;
            }
            m_entered++;
            return true;
        }

        public bool Exit() {
            if (m_entered == 0) {
                return false;
            }
            m_entered--;
            return true;
        }
    }

    public abstract class CefV8Handler {

        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
    }

    public sealed class CefV8Value {

        private enum Kind { Undefined, Null, Bool, Int, Double, String, Object, Array, Function }

        private readonly Kind m_kind;
        private readonly object m_value;
        private readonly Dictionary<string, CefV8Value> m_properties = new Dictionary<string, CefV8Value>();
        private readonly List<CefV8Value> m_items = new List<CefV8Value>();
        private string m_functionName;

        private CefV8Value(Kind kind, object value) {
            m_kind = kind;
            m_value = value;
        }

        public static CefV8Value CreateUndefined() {
            return new CefV8Value(Kind.Undefined, null);
        }

        public static CefV8Value CreateNull() {
            return new CefV8Value(Kind.Null, null);
        }

        public static CefV8Value CreateBool(bool value) {
            return new CefV8Value(Kind.Bool, value);
        }

        public static CefV8Value CreateInt(int value) {
            return new CefV8Value(Kind.Int, value);
        }

        public static CefV8Value CreateDouble(double value) {
            return new CefV8Value(Kind.Double, value);
        }

        public static CefV8Value CreateString(string value) {
            return new CefV8Value(Kind.String, value);
        }

        public static CefV8Value CreateObject() {
            return new CefV8Value(Kind.Object, null);
        }

        public static CefV8Value CreateArray(int length) {
            CefV8Value array = new CefV8Value(Kind.Array, null);
            for (int i = 0; i < length; i++) {
                array.m_items.Add(CreateUndefined());
            }
            return array;
        }

        public static CefV8Value CreateFunction(string name, CefV8Handler handler) {
            CefV8Value function = new CefV8Value(Kind.Function, handler);
            function.m_functionName = name;
            return function;
        }

        public bool IsUndefined { get { return m_kind == Kind.Undefined; } }
        public bool IsBool { get { return m_kind == Kind.Bool; } }
        public bool IsInt { get { return m_kind == Kind.Int; } }
        public bool IsDouble { get { return m_kind == Kind.Int || m_kind == Kind.Double; } }
        public bool IsString { get { return m_kind == Kind.String; } }
        public bool IsFunction { get { return m_kind == Kind.Function; } }
        public bool IsObject { get { return m_kind >= Kind.Object; } }

        public bool GetBoolValue() {
            return (bool)m_value;
        }

        public int GetIntValue() {
            return Convert.ToInt32(m_value);
        }

        public double GetDoubleValue() {
            return Convert.ToDouble(m_value);
        }

        public string GetStringValue() {
            return (string)m_value;
        }

        public bool SetValue(string key, CefV8Value value) {
            if (!IsObject) {
                return false;
            }
            m_properties[key] = value;
            return true;
        }

        public CefV8Value GetValue(string key) {
            CefV8Value value;
            return m_properties.TryGetValue(key, out value) ? value : CreateUndefined();
        }

        public bool SetValue(int index, CefV8Value value) {
            if (m_kind != Kind.Array || index < 0) {
                return false;
            }
            while (m_items.Count <= index) {
                m_items.Add(CreateUndefined());
            }
            m_items[index] = value;
            return true;
        }

        /// <summary>
        /// Calls the function's handler, as the script engine does for a call from the page.
        /// </summary>
        internal CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments, out string exception) {
            CefV8Value result;
            exception = null;
            if (!((CefV8Handler)m_value).Execute(m_functionName, obj, arguments, out result, out exception)) {
                exception = m_functionName + " is not handled";
            }
            return exception != null || result == null ? CreateUndefined() : result;
        }

        /// <summary>
        /// A value parsed from JSON (fastJSON's types) as the page would have it.
        /// </summary>
        internal static CefV8Value FromObject(object value) {
            if (value == null) {
                return CreateNull();
            } else if (value is bool) {
                return CreateBool((bool)value);
            } else if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) {
                return CreateInt((int)(long)value);
            } else if (value is long || value is double) {
                return CreateDouble(Convert.ToDouble(value));
            }
            return CreateString(value.ToString());
        }

        /// <summary>
        /// The value as JSON would write it (arrays as lists, other objects and undefined as null).
        /// </summary>
        internal object ToObject() {
            switch (m_kind) {
                case Kind.Array:
                    return m_items.ConvertAll(v => v.ToObject());
                case Kind.Object:
                case Kind.Function:
                    return null;
                default:
                    return m_value;
            }
        }
    }
}
