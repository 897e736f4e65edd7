// Stand-in for the SimpleJSON package, over Newtonsoft.Json: the node API that the scripts call.
// A missing key reads as an empty node that creates the key when it is assigned.
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            var reader = new JsonTextReader(new StringReader(aJSON)) { DateParseHandling = DateParseHandling.None };
            return new JSONNode(JToken.ReadFrom(reader));
        }
    }

    public class JSONNode
    {
        protected JToken token;
        readonly JObject owner;
        readonly string key;
        public bool Inline { get; set; }

        internal JSONNode(JToken token, JObject owner = null, string key = null)
        {
            this.token = token;
            this.owner = owner;
            this.key = key;
        }

        void Set(JToken value)
        {
            if (token?.Parent != null) token.Replace(value);
            else owner?.Add(key, value);
            token = value;
        }

        public JSONNode this[string aKey]
        {
            get => token is JObject o && o.TryGetValue(aKey, out var t) ? new JSONNode(t) : new JSONNode(null, token as JObject, aKey);
            set { if (token is JObject o) o[aKey] = value.token; }
        }

        /// <summary>
        /// An index out of range gives a node tied to nothing, so a value assigned to it is lost,
        /// whereas SimpleJSON's lazy node adds it to the array.
        /// </summary>
        public JSONNode this[int aIndex] => token is JArray a && aIndex >= 0 && aIndex < a.Count ? new JSONNode(a[aIndex]) : new JSONNode(null);

        public string Value
        {
            get => token == null || token.Type == JTokenType.Null ? "" : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            set => Set(new JValue(value));
        }

        public int AsInt
        {
            get => (int)AsDouble;
            set => Set(new JValue(value));
        }

        public float AsFloat => (float)AsDouble;
        double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public JSONArray AsArray => new JSONArray(token as JArray ?? new JArray());
        public int Count => token is JContainer c ? c.Count : 0;

        public override string ToString() => token?.ToString(Formatting.None) ?? "";

        /// <summary>Indented aIndent spaces a level, unless Inline is set.</summary>
        public string ToString(int aIndent)
        {
            if (Inline || token == null) return ToString();
            var text = new StringWriter();
            var writer = new JsonTextWriter(text) { Formatting = Formatting.Indented, Indentation = aIndent, IndentChar = ' ' };
            token.WriteTo(writer);
            return text.ToString();
        }

        public static implicit operator JSONNode(string s) => new JSONNode(new JValue(s));
        public static implicit operator string(JSONNode d) => ReferenceEquals(d, null) ? null : d.Value;
        public static implicit operator JSONNode(int n) => new JSONNode(new JValue(n));
        public static implicit operator int(JSONNode d) => ReferenceEquals(d, null) ? 0 : d.AsInt;

        /// <summary>Compares the value's text; an empty node equals null.</summary>
        public static bool operator ==(JSONNode a, object b)
        {
            // Every kind of node compares by text here, so two separate objects with equal content
            // count as equal, whereas SimpleJSON compares objects and arrays by reference.
            bool aEmpty = ReferenceEquals(a, null) || a.token == null || a.token.Type == JTokenType.Null;
            if (b == null || b is JSONNode n && n == null) return aEmpty;
            if (ReferenceEquals(a, null)) return false;
            return a.Value == (b is JSONNode bn ? bn.Value : System.Convert.ToString(b, CultureInfo.InvariantCulture));
        }
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public class JSONArray : JSONNode
    {
        internal JSONArray(JArray array) : base(array) { }
    }
}
